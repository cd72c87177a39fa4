namespace ZalraRia.Keel.Integration
{
    /// <summary>The Keel modules that step aside for the product they replace.</summary>
    public enum KeelModule
    {
        Tuning,
        Sailing,
        Catalog,
    }
}
