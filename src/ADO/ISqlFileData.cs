using CYRIVO.DataGate.Providers;

namespace CYRIVO.DataGate.ADO
{
    /// <summary>
    /// A record provider of the SQL Server provider: it works on one member table, which it names
    /// through ISqlDatabaseObject.
    /// </summary>
    internal interface ISqlFileData : IFileData, ISqlDatabaseObject
    {
    }
}
