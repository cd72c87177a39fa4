namespace ZalraRia.Keel.Config
{
    /// <summary>
    /// What a session is: which side this machine is, what kind of server it talks to and
    /// whether the player is an admin. Value types, so access rules are unit-testable
    /// without a running server.
    /// </summary>
    public readonly struct SessionFacts
    {
        public SessionFacts(SessionKind kind, ServerKind server, bool admin)
        {
            Kind = kind;
            Server = server;
            Admin = admin;
        }

        public SessionKind Kind { get; }
        public ServerKind Server { get; }
        public bool Admin { get; }

        public bool IsAuthority
        {
            get { return Kind != SessionKind.RemoteClient; }
        }

        public static SessionFacts SinglePlayer
        {
            get { return new SessionFacts(SessionKind.SinglePlayer, ServerKind.Keel, true); }
        }
    }
}
