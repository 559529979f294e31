namespace CYRIVO.DataGate.Common
{
    // Dependent Files must be allocated as a:
    //      - Base (no Reference or Join Dependent Files
    //      - Reference
    //      - Join (can have Reference Dependent Files
    public enum DependentTypes
    {
        /// <summary>
        /// Base must have no Reference or Join dependents, and only Join may own Reference
        /// dependents.
        /// </summary>
        Base,
        Reference,
        Join,
        Table,
        View
    }
}
