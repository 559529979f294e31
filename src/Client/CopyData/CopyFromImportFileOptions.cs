/*
 * Holds the settings for importing a delimited file: member handling, the record, field and string
 * delimiters, blank removal, the record range, the error record target, and the log and error file
 * names. Instances come only from NewOptions, because the constructor is private. They start with
 * comma-separated fields, double-quoted strings and a record range running from the first record
 * to the end.
 */
using System;
using System.ComponentModel;

namespace CYRIVO.DataGate.Client.CopyData
{
    public class CopyFromImportFileOptions
    {
        /// <summary>
        /// Returns a new instance on each call, so changing one never affects another.
        /// </summary>
        public static CopyFromImportFileOptions NewOptions
        {
            get
            {
                return new CopyFromImportFileOptions();
            }
        }

        #region Constants

        public const int STAR_FIRST_INT = 1;
        /// <summary>
        /// Equal to int.MinValue; used as ToRecord's value for a range with no upper limit.
        /// </summary>
        public const int STAR_END = -2147483648;
        public const string STAR_NONE = "*NONE";
        public const string STAR_FIRST_STR = "*FIRST";

        #endregion

        #region Constructor

        int m_fromRecord = STAR_FIRST_INT;
        int m_toRecord = STAR_END;

        /// <summary>
        /// These assignments set the real starting values. The DefaultValue attributes on the
        /// properties are metadata only and assign nothing.
        /// </summary>
        CopyFromImportFileOptions()
        {
            MemberOptions = CopyMemberOptions.Add;
            RecordDelimiter = Delimiter.None;
            StringDelimiter = (Delimiter)'"';
            RemoveBlanks = RemoveBlankOption.Leading;
            FieldDelimiter = (Delimiter)',';
            ErrorRecordFile = STAR_NONE;
            ErrorRecordMember = STAR_FIRST_STR;
            ReplaceNullValues = false;

            // Initializations for added options
            LogFile = string.Empty;
            ErrorFile = string.Empty;
        }

        #endregion

        #region Core Options

        [DefaultValue(CopyMemberOptions.Add)]
        public CopyMemberOptions MemberOptions { get; set; }

        // FROMFILE Optional Parameters

        [DefaultValue('\n')]
        public Delimiter RecordDelimiter { get; set; }

        [DefaultValue('"')]
        public Delimiter StringDelimiter { get; set; }

        [DefaultValue(RemoveBlankOption.Leading)]
        public RemoveBlankOption RemoveBlanks { get; set; }

        // *COMMA is the default
        [DefaultValue(',')]
        public Delimiter FieldDelimiter { get; set; }

        [DefaultValue(STAR_FIRST_INT)]
        public int FromRecord
        {
            get
            {
                return m_fromRecord;
            }
            set
            {
                // Zero is accepted; only negative values are rejected.
                if (value < 0)
                {
                    throw new ArgumentOutOfRangeException("FromRecord");
                }
                m_fromRecord = value;
            }
        }

        [DefaultValue(STAR_END)]
        public int ToRecord
        {
            get
            {
                return m_toRecord;
            }
            set
            {
                // Checked only against the current FromRecord, so FromRecord should be set first:
                // with FromRecord 5, a ToRecord of 5 throws and 6 is accepted. A later change to
                // FromRecord is not checked against ToRecord.
                if (value <= FromRecord && value != STAR_END)
                {
                    throw new ArgumentOutOfRangeException("ToRecord");
                }
                m_toRecord = value;
            }
        }

        [DefaultValue(STAR_NONE)]
        public string ErrorRecordFile { get; set; }

        [DefaultValue(STAR_FIRST_STR)]
        public string ErrorRecordMember { get; set; }

        [DefaultValue(false)]
        public bool ReplaceNullValues { get; set; }

        #endregion

        #region Added Options

        public string LogFile { get; set; }
        public string ErrorFile { get; set; }

        #endregion        
    }
}
