/*
 * Holds descriptive fields for a database connection: a security flag, several name strings, and
 * total and busy seat counts, with no behavior.
 */
using CYRIVO.DataGate.Common;
using System;

namespace CYRIVO.DataGate.Providers
{
    #region class DatabaseAttributes
    public class DatabaseAttributes
    {
        public bool Secure;
        public string Database;
        public string ProxyName;
        public string ProxyVersion;
        public string OperatingSystem;
        public string Hardware;
        public string OriginalLabel;
        public int TotalSeats;
        public int BusySeats;
    }
    #endregion // class DatabaseAttributes
}
