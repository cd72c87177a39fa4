namespace ZalraRia.Keel.Tuning
{
    /// <summary>The tunable ship values, in the order of <see cref="ShipFields.All"/>.</summary>
    public enum ShipField
    {
        Health,
        SailForce,
        SailForceOffset,
        PaddleForce,
        RudderSpeed,
        TurnForceSailing,
        TurnForcePaddling,
        ForwardDrag,
        SidewaysDrag,
        AngularDamping,
        WaterImpactDamage,
        UpsideDownDamage,
        WeatherWear,
        DamageTaken,
        BuildCost,
    }
}
