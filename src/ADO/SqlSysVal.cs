/*
 * The system values of the SQL Server provider, kept in master.dbo.CYRIVO_SysVal with one row per
 * SysValId key (scripts GetSystemValue and SetSystemValue). Library lists, the QTEMP library and
 * the multi-member flag configured in the older CYRIVO_LibL table take precedence over the values
 * stored here, as SqlLibl describes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using CYRIVO.DataGate.Client;
using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.ADO
{
    internal class SqlSysVal : SqlSysObject, ISystemValue
    {
        private const string SysValDatabaseName = "master";
        private const string SysValTableOwner = "dbo";
        private const string SysValTableName = "CYRIVO_SysVal";

        private readonly Dictionary<SysValId, string> m_cache = new Dictionary<SysValId, string>();
        private bool m_cacheData;

        /// <summary>
        /// Object names on SQL Server cannot start with '#', which marks temporary tables, so a
        /// leading '#' of a DataGate name is stored as this character.
        /// </summary>
        public static string DefaultHashtagPrefixSubstitute
        {
            get { return "$"; }
        }

        public SqlSysVal(AdgConnection cn, IDbTransaction transaction)
            : base(cn, "(system values)", transaction)
        {
            DatabaseName = SysValDatabaseName;
            OwnerName = SysValTableOwner;
            ObjectName = SysValTableName;
        }

        public static bool CollationExists(SqlObject obj, string collation)
        {
            var cmd = new ObjectCommand(obj, "select 1 from sys.fn_helpcollations() where name = @Collation",
                CommandBehavior.SingleRow);
            cmd.AddInputParameter("@Collation", collation);
            return cmd.ExecFunction(rdr => rdr.Read());
        }

        /// <summary>
        /// Reads the value stored under the key, or null when there is none (or no store yet).
        /// </summary>
        private string GetValue(SysValId key)
        {
            string value;
            if (m_cacheData && m_cache.TryGetValue(key, out value))
                return value;

            var cmd = new ObjectCommand(this, SqlScript.GetSystemValue, CommandBehavior.SingleRow);
            cmd.AddInputParameter("@Key", key.ToString());
            value = cmd.ExecFunction(rdr => rdr.Read() && !rdr.IsDBNull(0) ? rdr.GetString(0) : null);

            if (m_cacheData)
                m_cache[key] = value;
            return value;
        }

        /// <summary>
        /// Stores the value under the key; null removes the key.
        /// </summary>
        private void SetValue(SysValId key, string value)
        {
            var cmd = new ObjectCommand(this, SqlScript.SetSystemValue, CommandBehavior.Default);
            cmd.AddInputParameter("@Key", key.ToString());
            cmd.AddInputParameter("@Value", value);
            cmd.ExecNonQuery();
            m_cache.Remove(key);
        }

        private static IEnumerable<string> SplitList(string value)
        {
            if (string.IsNullOrEmpty(value))
                return Enumerable.Empty<string>();
            return value.Split(',').Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
        }

        private static string JoinList(IEnumerable<string> libs)
        {
            if (libs == null)
                return null;
            string[] list = libs.Select(l => l?.Trim('/', '\\', ' ')).ToArray();
            // The current list is carried as one comma-separated string.
            if (list.Any(l => string.IsNullOrEmpty(l) || l.IndexOf(',') != -1))
                throw new dgException(dgErrorNumber.dgEINVARG);
            return string.Join(",", list);
        }

        private bool GetFlag(SysValId key)
        {
            return "1".Equals(GetValue(key), StringComparison.Ordinal);
        }

        private void SetFlag(SysValId key, bool value)
        {
            SetValue(key, value ? "1" : "0");
        }

        #region ISystemValue

        public IEnumerable<string> SystemLibraryList
        {
            get
            {
                return UseConnection(cn =>
                {
                    IEnumerable<string> libs = SqlLibl.GetCyrivoLiblLibraryList(this, true).ToArray();
                    return libs.Any() ? libs : SplitList(GetValue(SysValId.SysLibl));
                });
            }
            set { UseConnection(cn => SetValue(SysValId.SysLibl, JoinList(value))); }
        }

        public IEnumerable<string> UserLibraryList
        {
            get
            {
                return UseConnection(cn =>
                {
                    IEnumerable<string> libs = SqlLibl.GetCyrivoLiblLibraryList(this, false).ToArray();
                    return libs.Any() ? libs : SplitList(GetValue(SysValId.UsrLibl));
                });
            }
            set { UseConnection(cn => SetValue(SysValId.UsrLibl, JoinList(value))); }
        }

        public bool EnableMultimemberFiles
        {
            get
            {
                return UseConnection(cn =>
                    SqlLibl.GetCyrivoLiblMultiMemberConfig(this) || GetFlag(SysValId.Multimember));
            }
            set { UseConnection(cn => SetFlag(SysValId.Multimember, value)); }
        }

        public string QTempLibrary
        {
            get
            {
                return UseConnection(cn =>
                {
                    string qtemp = SqlLibl.GetCyrivoLiblQtempConfig(this);
                    return !string.IsNullOrEmpty(qtemp) ? qtemp : GetValue(SysValId.QTempLib);
                });
            }
            set { UseConnection(cn => SetValue(SysValId.QTempLib, string.IsNullOrWhiteSpace(value) ? null : value.Trim())); }
        }

        public string NewColumnCollation
        {
            get { return UseConnection(cn => GetValue(SysValId.ColCollation)); }
            set
            {
                UseConnection(cn =>
                {
                    string collation = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
                    if (collation != null && !CollationExists(this, collation))
                        throw new dgException(dgErrorNumber.dgEqCOLLSYSVAL);
                    SetValue(SysValId.ColCollation, collation);
                });
            }
        }

        public bool UpdateLegacyDssLibraryList
        {
            get { return UseConnection(cn => GetFlag(SysValId.DssLibl)); }
            set { UseConnection(cn => SetFlag(SysValId.DssLibl, value)); }
        }

        /// <summary>
        /// With no stored value the default substitute applies; a stored empty value turns the
        /// substitution off.
        /// </summary>
        public string HashtagPrefixSubtitute
        {
            get { return UseConnection(cn => GetValue(SysValId.HashtagPrefixSub) ?? DefaultHashtagPrefixSubstitute); }
            set
            {
                // A substitute must be a character that can start an object name on SQL Server.
                if (value != null && (value.IndexOf('#') != -1 || value.IndexOf(',') != -1))
                    throw new dgException(dgErrorNumber.dgEqINVHASHCONFIG);
                UseConnection(cn => SetValue(SysValId.HashtagPrefixSub, value));
            }
        }

        /// <summary>
        /// While set, each value is read from the server once and then kept; writes drop the
        /// kept value.
        /// </summary>
        public bool CacheData
        {
            get { return m_cacheData; }
            set
            {
                m_cacheData = value;
                if (!value)
                    m_cache.Clear();
            }
        }

        #endregion
    }
}
