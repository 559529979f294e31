/*
 * Opens a SqlConnection from a SourceProfile by turning its server, user and password fields into
 * a connection string, and keeps the profile as the marker that the source is open. The special
 * values "*local", "*prompt" and "*domain" are resolved before the connection string is built.
 * Open must succeed before IsOpen, SourceProfile and Connection report anything. Close and Dispose
 * clear both fields, so Open can be called again.
 */
#region Using directives

using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.DataLink;
using CYRIVO.DataGate.Providers;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Windows.Forms;

#endregion

namespace CYRIVO.DataGate.SqlServer
{
    class SqlSource : ISourceProvider, IDisposable
    {
        /// <summary>
        /// Set only after the connection opens; IsOpen reports whether it is non-null, and Dispose
        /// checks it before closing.
        /// </summary>
        SourceProfile databaseName = null;
        SqlConnection dbConnection = null;
        String serverUser;
        TimeSpan idleTime;
        IExchange5250 exchange5250;
        OpenAccessRpg openAccessRpg;
        string terminalDeviceName;

        public SqlSource() { }
        /// <summary>
        /// Passes false, so the finalizer closes nothing and clears no fields.
        /// </summary>
        ~SqlSource() { Dispose(false); }
        
        public void Dispose() { Dispose(true); }
        private void Dispose(bool isDisposing)
        {
            if (isDisposing)
            {
                // Guarded by the profile rather than the connection, because the profile is set
                // only once Open has succeeded.
                if (databaseName != null)
                {
                    dbConnection.Close();
                }
                dbConnection = null;
                databaseName = null;
            }
        }

        internal IDbConnection Connection
        {
            get { return dbConnection; }
        }
        public void Open(SourceProfile dbName)
        {
            Open(dbName, null, null, OpenOptions.Default, null);
        }
        public void Open(SourceProfile dbName, IExchange5250 exchange5250, OpenAccessRpg openAccessRpg, OpenOptions openOptions, string openInfo)
        {
            // A second Open without a Close is refused, so an open connection is never
            // overwritten.
            if (IsOpen) throw new dgException(dgErrorNumber.dgEINTERNAL);

            this.exchange5250 = exchange5250;
            this.openAccessRpg = openAccessRpg;
            this.terminalDeviceName = openInfo;

            string systemName;

            // The comparison ignores case, so "*LOCAL" also maps to the local default instance.
            if (String.Compare(dbName.Server, "*local", true) == 0)
                systemName = "(local)";
            else
                systemName = dbName.Server;

            // Holds the profile's user even when a prompt later supplies a different login user.
            serverUser = dbName.User;

            SqlConnectionStringBuilder csb = new SqlConnectionStringBuilder();
            csb.DataSource = systemName;
            String user = dbName.User;
            String passwd = dbName.L1CryptedPasswd;
            // Cleared only for a prompted password, which arrives as typed and must skip the
            // Apples.Cider step.
            bool passwdCrypted = true;

            if (String.Compare(user, "*prompt", true) == 0)
            {
                String sz = "Please enter a valid User and Password for system: " + systemName;
                using (StarPromptDlg spDlg = StarPromptDlg.CreateAndShow(sz))
                {
                    if (spDlg.DialogResult == DialogResult.Cancel)
                        throw new dgException(dgErrorNumber.dgEmCANCEL);
                    user = spDlg.User;
                    passwd = spDlg.Password;
                    // Empty rather than null, so the passwd.Length read below and the connection
                    // string stay valid.
                    if (passwd == null) passwd = "";
                    passwdCrypted = false;
                }
            }
            // Checked after the prompt, so a user who types "*domain" in the dialog also gets
            // Windows login.
            if (String.Compare(user, "*domain", true) == 0)
            {
                csb.IntegratedSecurity = true;
            }
            else
            {
                if (passwdCrypted)
                {
                    // Apples.Cider fills a buffer of the same length as the stored text, and that
                    // buffer replaces passwd.
                    char[] csz = new char[passwd.Length];
                    Apples.Cider(csz, passwd.ToCharArray(), csz.Length);
                    passwd = new string(csz, 0, csz.Length);
                }

                csb.UserID = user;
                csb.Password = passwd;
            }
            try
            {
                dbConnection = new SqlConnection(csb.ToString());
                dbConnection.Open();
            }
            catch (Exception e)
            {
                throw new dgException(dgErrorNumber.dgEqNOSQLSERVER, e);
            }
            // Reached only on success; a failed open leaves the source closed, so Open can be
            // tried again.
            databaseName = dbName;
        }

        public void Close() { Dispose(); }

        public void ChangeCurrentLibl(string[] newLibl) { }

        public bool IsOpen { get { return databaseName != null; } }

        public SourceProfile SourceProfile { get { return databaseName; } }

        public String ServerUser { get { return serverUser; } }

        /// <summary>
        /// Only stored and returned here; nothing in this class updates it.
        /// </summary>
        public TimeSpan IdleTime { get { return idleTime; } set { idleTime = value; } }

        public DatabaseAttributes DatabaseAttributes { get { return new DatabaseAttributes(); } }

        /// <summary>
        /// Always false, because no reset is attempted.
        /// </summary>
        public bool ResetConnection() { return false; }

        public IFileData MakeFileDataProvider(CYRIVO.DataGate.Client.IFileObject file, string memberName, CYRIVO.DataGate.Common.AccessMode mode, FileOpenAttr openAttr, ref CYRIVO.DataGate.Client.AdgDataSet ds)
        {
            throw new ApplicationException("unknown source");
        }

        /// <summary>
        /// Both return null, because no text conversion is supplied.
        /// </summary>
        public System.Text.Encoder Encoder { get { return null; } }
        public System.Text.Decoder Decoder { get { return null; } }
    }
}
