/*
 * Runs a bulk copy import of a delimited data file into a database table. Copy and AsyncCopy both
 * hand Bcp the options built by GetBcpOptions: character mode, a trusted connection, direction in
 * and the data file. To these it adds the target table from File and the instance from Server.
 * When Options is set, it also copies the delimiters, the record range and the error and log
 * files.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

using CYRIVO.DataGate.Client.Properties;

namespace CYRIVO.DataGate.Client.CopyData
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    class CopyFromImportFileSql
    {
        #region Constructor
        
        public CopyFromImportFileSql()
        {
            Server = string.Empty;
            DataFile = string.Empty;
            File = string.Empty;
        }

        #endregion


        #region Resource Properties

        public string Server { get; set; }

        public string DataFile { get; set; }

        public string File { get; set; }

        public CopyFromImportFileOptions Options { get; set; }

        #endregion


        #region Okay to trigger execution.

        public void Copy()
        {
            Bcp.Copy(GetBcpOptions());
        }

        public void AsyncCopy()
        {
            Bcp.AsyncCopy(GetBcpOptions());
        }

        #endregion


        #region Local Methods

        /// <summary>
        /// When Options is null, the bcp options keep only the base settings, the target table and
        /// the instance.
        /// </summary>
        private BcpOptions GetBcpOptions()
        {
            // Setup Bcp import from a file.
            BcpOptions options = new BcpOptions()
            {
                UseCharacterType = true,
                UseTrustedConnection = true,
                DataFile = DataFile,
                Direction = BcpDirection.In,
            };

            SetDatabaseObject(options);

            SetInstance(options);

            // Copy the DataGate options to the BCP options.
            if (Options != null)
            {
                // The delimiters are converted to strings for the field and row terminators.
                options.FieldTerminator = (string)Options.FieldDelimiter;
                options.RowTerminator = (string)Options.RecordDelimiter;

                // FirstRow and LastRow are set only when the range differs from its defaults, the
                // first record and STAR_END, so an open range leaves them unset.
                if (CopyFromImportFileOptions.STAR_FIRST_INT != Options.FromRecord)
                {
                    options.FirstRow = Options.FromRecord;
                }

                if (CopyFromImportFileOptions.STAR_END != Options.ToRecord)
                {
                    options.LastRow = Options.ToRecord;
                }

                // A null or empty file name leaves the bcp setting untouched.
                if (!string.IsNullOrEmpty(Options.ErrorFile))
                {
                    options.ErrorFile = Options.ErrorFile;
                }

                if (!string.IsNullOrEmpty(Options.LogFile))
                {
                    options.OutputFile = Options.LogFile;
                }
            }

            return options;
        }

        /// <summary>
        /// Sets options.DatabaseObject from the File (which includes a schema).  In BCP, it should be:
        /// [database.][schema.]object_name
        /// </summary>
        /// <param name="options"></param>
        private void SetDatabaseObject(BcpOptions options)
        {
            if (!string.IsNullOrEmpty(File))
            {
                // File could be [schema/]file or schema/file
                char[] separators = new char[] { '/' };
                // Empty segments are dropped, so "/TABLE" gives just TABLE. A File made only of
                // slashes leaves the list empty, and the Insert at index -1 then throws
                // ArgumentOutOfRangeException.
                List<string> names = new List<string>(File.Split(separators, StringSplitOptions.RemoveEmptyEntries));
                // insert the default 'dbo' schema before the object name
                names.Insert(names.Count - 1, "dbo");
                StringBuilder sbDatabaseObject = new StringBuilder();
                sbDatabaseObject.Append(names[0]);
                for (int i = 1; i < names.Count; i++)
                {
                    sbDatabaseObject.AppendFormat(CultureInfo.InvariantCulture, ".{0}", names[i]);
                }
                options.DatabaseObject = sbDatabaseObject.ToString();
            }
        }

        /// <summary>
        /// If 'Server' is specified, set options.Instance to it.  In BCP, it should either be:
        /// <server>|<server_ip_address>[,<port>]
        /// </server>
        /// </summary>
        /// <param name="options"></param>
        private void SetInstance(BcpOptions options)
        {
            if (!string.IsNullOrEmpty(Server))
            {
                options.Instance = Server;
            }
        }

        #endregion
    }
}
