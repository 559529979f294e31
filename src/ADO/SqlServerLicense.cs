/*
 * Reports a license for SQL Server connections built from fixed values: always valid, site-wide,
 * unlimited users and no expiry. Product details come from assembly attributes, and the customer
 * comes from the current user name and domain. It keeps its own copy of the connection's source
 * profile and disposes it.
 */
using System;
using CYRIVO.DataGate.Client;
using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.Providers;
using System.Reflection;
using System.ComponentModel;

namespace CYRIVO.DataGate.ADO
{
    internal class SqlServerLicense : IServerLicense, IDisposable
    {
        SourceProfile m_sp;

        /// <summary>
        /// Returns an empty string rather than null when the assembly lacks the attribute.
        /// </summary>
        private static string GetCustomAttrProp<T>(Func<T, string> getter) where T : Attribute
        {
            var attr = typeof(SqlServerLicense).Assembly.GetCustomAttribute<T>();
            if (attr != null) return getter(attr);
            return string.Empty;
        }

        public SqlServerLicense(AdgConnection cn)
        {
            m_sp = cn.GetSourceProfileCopy();
        }

        public SourceProfile Source { get { return m_sp; } }
        public string ProductName { get { return GetCustomAttrProp<AssemblyDescriptionAttribute>(a => a.Description); } }
        public string Version { get { return GetCustomAttrProp<AssemblyVersionAttribute>(a => a.Version); } }
        public string MachineID { get { return System.Environment.MachineName; } }
        public string KeyCode { get { return ""; } }
        public string ProductInfo { get { return GetCustomAttrProp<AssemblyCopyrightAttribute>(a => a.Copyright); } }
        public string Customer { get { return System.Environment.UserName; } }
        public string CustomerCompany { get { return System.Environment.UserDomainName; } }
        public DateTime Start { get { return DateTime.MinValue; } }
        public DateTime Expiration { get { return DateTime.MaxValue; } }
        public bool IsSite { get { return true; } }
        public bool IsValid { get { return true; } }
        public int UserLimit { get { return int.MaxValue; } }

        /// <summary>
        /// Clearing the field makes a second Dispose do nothing; Source returns null afterwards.
        /// </summary>
        public void Dispose()
        {
            if (m_sp != null) m_sp.Dispose();
            m_sp = null;
        }
    }
}
