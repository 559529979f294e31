/*
 * Maps a file definition's base-file list to and from XML, where each base file has a 20-byte
 * format ID, a name, an object ID and a nested format. FileDefFormatID holds the format ID either
 * as 40 hex characters or as 20 bytes, and builds the other form only when it is asked for.
 * BaseFile reads its attributes lazily from its element and writes them back through
 * CreateElement. BaseFileCollection wraps the "baseFile" children of its element into BaseFile
 * objects through an overridable factory. It can also rename those children in place, in document
 * order.
 */
namespace CYRIVO.DataGate.Common
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Xml;

    #region FileDefFormatID
    /// <summary>
    /// Keeps one of two forms of a format ID, hex text or raw bytes. Each setter clears the other
    /// form, and each getter rebuilds and caches the missing form from the one that is present.
    /// </summary>
    internal class FileDefFormatID
    {
        /// <summary>
        /// Length in bytes; the hex text form is twice this, 40 characters.
        /// </summary>
        private const int FORMATID_LENGTH = 20;

        static Regex s_regex = null;
        static string s_dftFmtID;
        byte[] m_aFmtID;
        string m_fmtIDStr;

        public static string DftFmtID
        {
            // Built once, on first use, as 40 '0' characters, which is the text form of an
            // all-zero format ID.
            get { return s_dftFmtID ?? (s_dftFmtID = new string('0', FORMATID_LENGTH * 2)); }
        }

        /// <summary>
        /// The doubled braces escape string.Format, so the pattern becomes "[0-9a-fA-F]{40}": a run
        /// of 40 hex digits.
        /// </summary>
        private static readonly string s_pattern = string.Format("[0-9a-fA-F]{{{0}}}", FORMATID_LENGTH * 2);
        public static Regex Regex
        {
            get { return s_regex ?? (s_regex = new Regex(s_pattern, RegexOptions.Compiled)); }
        }

        public static byte[] FromXmlString(string value)
        {
            // A string with no run of 40 hex digits is rejected with the application's
            // bad-format-ID error before any parsing.
            if (!Regex.IsMatch(value))
                throw new dgException(dgErrorNumber.dgEaBADFRMTID);

            byte[] val = new byte[FORMATID_LENGTH];
            // Each byte comes from one pair of characters, parsed as invariant hex: for "0A1B...",
            // i=0 takes "0A" (10) and i=1 takes "1B" (27).
            for (int i = 0; i < val.Length; ++i)
            {
                string s = value.Substring(i * 2, 2);
                val[i] = byte.Parse(s, System.Globalization.NumberStyles.HexNumber, System.Globalization.NumberFormatInfo.InvariantInfo);
            }
            return val;
        }

        public static string ToXmlString(byte[] value)
        {
            // 20 is the same value as FORMATID_LENGTH, so only a full-length byte array can be
            // turned into text.
            if (value.Length != 20)
                throw new dgException(dgErrorNumber.dgEaBADFRMTID);

            System.Text.StringBuilder res = new System.Text.StringBuilder(value.Length * 2);
            foreach (var c in value)
                res.Append(c.ToString("X2", System.Globalization.CultureInfo.InvariantCulture));
            return res.ToString();
        }

        public FileDefFormatID()
        {
        }

        public FileDefFormatID(string val)
        {
            this.m_fmtIDStr = val;
            this.m_aFmtID = null;
        }

        public FileDefFormatID(byte[] val)
        {
            this.m_fmtIDStr = null;
            this.m_aFmtID = val;
        }

        /// <summary>
        /// False only when neither form is set, as after the parameterless constructor or after
        /// AsString is set to null.
        /// </summary>
        public bool HasValue { get { return this.m_fmtIDStr != null || this.m_aFmtID != null; } }

        public string AsString
        {
            get
            {
                if (this.m_fmtIDStr == null)
                {
                    // Neither form is present, so there is nothing to convert from.
                    if (this.m_aFmtID == null)
                        throw new System.InvalidOperationException();
                    this.m_fmtIDStr = ToXmlString(this.m_aFmtID);
                }
                return this.m_fmtIDStr;
            }
            set
            {
                // Setting the same text is a no-op and keeps any cached bytes. A different value,
                // null included, replaces the text and drops the bytes.
                if (this.m_fmtIDStr == value)
                    return;
                if (value != null)
                {
                    // Requires a run of 40 hex digits and a total length of exactly 40, which
                    // together allow only a string made of 40 hex digits.
                    if (!Regex.IsMatch(value) || value.Length != (FORMATID_LENGTH * 2))
                        throw new System.ArgumentException(
                            string.Format("expected {0} hex chars",
                            FORMATID_LENGTH * 2));
                }
                this.m_fmtIDStr = value;
                this.m_aFmtID = null;
            }
        }

        public byte[] AsBytes
        {
            get
            {
                if (this.m_aFmtID == null)
                {
                    if (this.m_fmtIDStr == null)
                        throw new System.InvalidOperationException();
                    // Goes through AsString so that the text, not any cached bytes, is the source
                    // of the new array.
                    this.m_aFmtID = FromXmlString(this.AsString);
                }
                return this.m_aFmtID;
            }
            protected set
            {
                // An array with the same contents as the cached bytes is ignored. Otherwise null
                // and wrong lengths are rejected before the text form is dropped.
                if (value != null && this.m_aFmtID != null && m_aFmtID.SequenceEqual(value))
                    return;
                if (value == null)
                    throw new System.ArgumentNullException("AsBytes");
                if (value.Length != FORMATID_LENGTH)
                    throw new System.FormatException();
                this.m_aFmtID = value;
                this.m_fmtIDStr = null;
            }
        }
    }
    #endregion FileDefFormatID

    internal class BaseFile : XmlElementConverter
    {
        /// <summary>
        /// Each of these is filled on first access from the element's attributes, or set by a
        /// derived class through the protected setters.
        /// </summary>
        FileDefFormatID m_formatID;
        FormatDef m_format;
        int? m_objectID = null;
        string m_path;

        public BaseFile(XmlNode container, XmlElement element)
            : base(container, element, s_name)
        {
        }

        /// <summary>
        /// Derived classes can override this to supply a format ID object that already has a value.
        /// The default produces an empty one.
        /// </summary>
        protected virtual Func<FileDefFormatID> FormatIDGen
        {
            get { return () => new FileDefFormatID(); }
        }

        protected virtual Func<FormatDef> FormatGen
        {
            // The nested format is built over this file's element with the name "*basefmt".
            get { return () => new FormatDef(this.Element, null, "*basefmt", false); }
        }

        #region Properties
        public string Path
        {
            get
            {
                if (m_path == null)
                    m_path = GetAttribute("name");
                return m_path;
            }
            protected set { m_path = value; }
        }

        public int ObjectID
        {
            get
            {
                if (m_objectID == null)
                {
                    int res;
                    // An attribute that cannot be parsed as an integer gives -1 and is not cached,
                    // so the attribute is parsed again on the next read.
                    if (!int.TryParse(GetAttribute("objectID", -1), out res))
                        return -1;
                    m_objectID = res;
                }
                return m_objectID.Value;
            }
            protected set { m_objectID = value; }
        }

        public FileDefFormatID FormatID
        {
            get
            {
                if (m_formatID == null)
                {
                    m_formatID = FormatIDGen();
                    // Without an element the format ID stays empty, and reading AsString then
                    // throws InvalidOperationException. With the default generator, CreateElement
                    // therefore needs an element or a derived class that supplies a value.
                    if (this.Element != null)
                        m_formatID.AsString = GetAttribute("formatID", FileDefFormatID.DftFmtID);
                }
                return m_formatID;
            }
        }

        public FormatDef Format
        {
            get
            {
                if (m_format == null)
                {
                    FormatDef f = FormatGen();
                    m_format = f;
                }
                return m_format;
            }
        }
        #endregion

        #region CreateElement
        /// <summary>
        /// Sets the parent first, then creates this element and writes the formatID and name
        /// attributes, then appends the nested format as a child. The lazy getters mean an unread
        /// property is taken from the existing element.
        /// </summary>
        public XmlElement CreateElement(XmlElementConverter parent)
        {
            this.Parent = parent.Element;
            this.CreateElement(false);
            SetAttribute("formatID", FormatID.AsString);
            SetAttribute("name", Path);
            Format.CreateElement(this);
            return this.Element;
        }
        #endregion

        private static readonly BaseElement s_name = new BaseElement();
    }

    internal class BaseFileCollection : XmlElementConverter
    {
        /// <summary>
        /// Built on first access from the element's "baseFile" children, in document order.
        /// </summary>
        List<BaseFile> m_bases;

        public BaseFileCollection(XmlNode container)
            : base(container, s_name)
        {
        }

        protected virtual Func<XmlElement, BaseFile> BaseFileGen
        {
            get { return x => new BaseFile(this.Element, x); }
        }

        public int Count
        {
            // The null check covers a derived class that sets Bases to null. Otherwise the getter
            // always returns a list.
            get { return this.Bases != null ? this.Bases.Count : 0; }
        }

        public List<BaseFile> Bases
        {
            get
            {
                if (m_bases == null)
                {
                    var list = GetChildren("baseFile", Schema.FileDef.TargetNamespace);
                    // A null child list gives an empty collection rather than an exception.
                    if (list == null)
                        m_bases = new List<BaseFile>();
                    else
                        m_bases = list.OfType<XmlElement>()
                            .Select(x => BaseFileGen(x))
                            .ToList();
                }
                return m_bases;
            }
            protected set { m_bases = value; }
        }

        public void ResetBaseFileNames(IEnumerable<string> baseFileNames)
        {
            XmlNodeList children = this.GetChildren("baseFile", Schema.FileDef.TargetNamespace);
            // The number of names must equal the number of "baseFile" children, or the
            // application's internal error is thrown before any attribute changes.
            if (children.Count != baseFileNames.Count())
                throw new dgException(dgErrorNumber.dgEINTERNAL);
            // The names are consumed in step with the children, so the first name goes to the
            // first child in document order, and so on.
            var enm = baseFileNames.GetEnumerator();
            foreach (XmlElement child in children)
            {
                enm.MoveNext();
                child.SetAttribute("name", enm.Current);
            }
        }

        public XmlElement CreateElement(XmlElementConverter parent)
        {
            this.Parent = parent.Element;
            // No element is created for an empty collection.
            if (this.Count > 0)
            {
                this.CreateElement(false);
                foreach (var baseFile in this.Bases)
                    baseFile.CreateElement(this);
            }
            return this.Element;
        }

        private static readonly BaseFilesElement s_name = new BaseFilesElement();
    }
}
