namespace ZalraRia.Keel.Sailing
{
    // Who may ask the ship for what; a sender of 0 is no player.
    public static class ShipCall
    {
        public static bool MayCallWind(long senderPlayerId, bool aboard, bool controlling) =>
            senderPlayerId != 0L && aboard && controlling;

        public static bool MayPulseLookout(long senderPlayerId, bool aboard) =>
            senderPlayerId != 0L && aboard;
    }
}
