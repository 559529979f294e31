namespace CYRIVO.DataGate.Common
{
    using System;
    using System.Xml;

    /// <summary>
    /// One format element of a file definition: its name, format ID, text, zoned/binary
    /// representation, print properties, fields, keys and select/omit rules. Every value is read
    /// lazily from the element and cached; derived converters set them after reading the wire.
    /// </summary>
    internal class FormatDef : XmlElementConverter
    {
        /// <summary>
        /// Binary representation flags; the value goes on the wire as a byte.
        /// </summary>
        [Flags]
        public enum BIRep
        {
            MSBF = 0x00000001,
            SIGNED = 0x00000002
        }

        /// <summary>
        /// Zoned/packed sign representation; the value goes on the wire as a long.
        /// </summary>
        public enum ZPRep : uint
        {
            AS400 = 0x2800FDFD,
            ASCII = 0x2880CD37
        }

        protected static Version s_formatVer = new Version(1, 0, 2, 0);
        protected static TextElement s_txtElemName = new TextElement(FormatNamespace.NSpace);

        string m_name;
        short? m_fieldInheritanceBase;
        ZPRep? m_zpRep;
        BIRep? m_biRep;
        byte? m_defaultBlank;
        bool? m_clonedFormat;
        FileDefVersion m_version;
        FileDefFormatID m_formatID;
        FileDefText m_text;
        PrintProps m_printProps;
        FormatFieldsCollection m_fields;
        FormatKeysCollection m_keys;
        SelOmitCollection m_selectOmit;

        /// <summary>
        /// A null element means the first format element of the container. A null name is read
        /// from the name attribute; base files use the name "*basefmt".
        /// </summary>
        public FormatDef(XmlNode container, XmlElement element, string formatName, bool bRefFileDefined)
            : base(container, element, s_name)
        {
            m_name = formatName;
            HasRefFile = bRefFileDefined;
        }

        #region virtual functions (protected)
        protected virtual Func<FileDefVersion> VersionGen
        {
            get { return () => new FileDefVersion(this.Element, s_formatVer); }
        }

        protected virtual Func<FormatFieldsCollection> FieldsGen
        {
            get { return () => new FormatFieldsCollection(this.Element, HasRefFile); }
        }

        protected virtual Func<FormatKeysCollection> KeysGen
        {
            get { return () => new FormatKeysCollection(this.Element); }
        }

        protected virtual Func<FileDefFormatID> FormatIDGen
        {
            get { return () => new FileDefFormatID(); }
        }

        protected virtual Func<FileDefText> TextGen
        {
            get { return () => new FileDefText(this.Element, s_txtElemName); }
        }

        protected virtual Func<PrintProps> PrintPropsGen
        {
            get { return () => new PrintProps(this.Element); }
        }

        protected virtual Func<SelOmitCollection> SelectOmitGen
        {
            get { return () => new SelOmitCollection(this.Element); }
        }
        #endregion

        #region Properties
        public bool HasRefFile { get; private set; }

        public string Name
        {
            get
            {
                if (m_name == null)
                {
                    if (this.Element == null)
                        return null;
                    m_name = GetAttribute(FormatElement.NmAtt);
                }
                return m_name;
            }
            protected set { m_name = value; }
        }

        public short FieldInheritanceBase
        {
            get
            {
                if (m_fieldInheritanceBase == null)
                {
                    if (this.Element == null)
                        return -1;
                    m_fieldInheritanceBase = XmlConvert.ToInt16(GetAttribute(FormatElement.FibAtt, -1));
                }
                return m_fieldInheritanceBase.Value;
            }
            protected set { m_fieldInheritanceBase = value; }
        }

        /// <summary>
        /// Only "as400" selects the AS400 representation; a missing or other value reads as ASCII.
        /// </summary>
        public ZPRep ZpRep
        {
            get
            {
                if (m_zpRep == null)
                {
                    if (this.Element == null)
                        return ZPRep.ASCII;
                    m_zpRep = GetAttribute(FormatElement.ZpAtt, FormatElement.ZpAttDefault) == FormatElement.ZpAs400
                        ? ZPRep.AS400
                        : ZPRep.ASCII;
                }
                return m_zpRep.Value;
            }
            protected set { m_zpRep = value; }
        }

        /// <summary>
        /// Missing biRepMSBF and biRepSigned attributes read as false.
        /// </summary>
        public BIRep BiRep
        {
            get
            {
                if (m_biRep == null)
                {
                    if (this.Element == null)
                        return default(BIRep);
                    BIRep rep = default(BIRep);
                    if (GetXsdBooleanAttribute(FormatElement.MsbfAtt, false))
                        rep |= BIRep.MSBF;
                    if (GetXsdBooleanAttribute(FormatElement.SgnAtt, false))
                        rep |= BIRep.SIGNED;
                    m_biRep = rep;
                }
                return m_biRep.Value;
            }
            protected set { m_biRep = value; }
        }

        /// <summary>
        /// A missing defaultBlank reads as 32, the ASCII blank.
        /// </summary>
        public byte DefaultBlank
        {
            get
            {
                if (m_defaultBlank == null)
                {
                    if (this.Element == null)
                        return 32;
                    m_defaultBlank = XmlConvert.ToByte(GetAttribute(FormatElement.DefBlAtt, 32));
                }
                return m_defaultBlank.Value;
            }
            protected set { m_defaultBlank = value; }
        }

        public bool ClonedFormat
        {
            get
            {
                if (m_clonedFormat == null)
                {
                    if (this.Element == null)
                        return false;
                    m_clonedFormat = GetXsdBooleanAttribute(FormatElement.CfAtt, false);
                }
                return m_clonedFormat.Value;
            }
            protected set { m_clonedFormat = value; }
        }

        public FileDefVersion Version
        {
            get
            {
                if (m_version == null)
                    m_version = VersionGen();
                return m_version;
            }
        }

        /// <summary>
        /// A format element without a formatID attribute gets the default ID of zeros.
        /// </summary>
        public FileDefFormatID FormatID
        {
            get
            {
                if (m_formatID == null)
                {
                    m_formatID = FormatIDGen();
                    if (this.Element != null)
                        m_formatID.AsString = GetAttribute(FormatElement.FmtIdAtt, FileDefFormatID.DftFmtID);
                }
                return m_formatID;
            }
        }

        public FileDefText Text
        {
            get
            {
                if (m_text == null)
                    m_text = TextGen();
                return m_text;
            }
        }

        public PrintProps PrintProps
        {
            get
            {
                if (m_printProps == null)
                    m_printProps = PrintPropsGen();
                return m_printProps;
            }
        }

        public FormatFieldsCollection FieldCollection
        {
            get
            {
                if (m_fields == null)
                    m_fields = FieldsGen();
                return m_fields;
            }
        }

        public FormatKeysCollection KeyCollection
        {
            get
            {
                if (m_keys == null)
                    m_keys = KeysGen();
                return m_keys;
            }
        }

        public SelOmitCollection SelectOmit
        {
            get
            {
                if (m_selectOmit == null)
                    m_selectOmit = SelectOmitGen();
                return m_selectOmit;
            }
        }

        /// <summary>
        /// True when the zoned/binary representation or the default blank is given, by a value set
        /// or by an attribute of the element. Only then are they written.
        /// </summary>
        private bool HasRepresentation
        {
            get
            {
                if (m_zpRep.HasValue || m_biRep.HasValue || m_defaultBlank.HasValue)
                    return true;
                return this.Element != null
                    && (HasAttribute(FormatElement.DefBlAtt) || HasAttribute(FormatElement.MsbfAtt)
                        || HasAttribute(FormatElement.SgnAtt) || HasAttribute(FormatElement.ZpAtt));
            }
        }
        #endregion

        #region CreateElement
        /// <summary>
        /// Writes the format under the parent's element: the attributes, then the version, text,
        /// print properties, fields, keys and select/omit children. A base format (*basefmt) has no
        /// formatID of its own; its base file holds it.
        /// </summary>
        public XmlElement CreateElement(XmlElementConverter parent)
        {
            string name = this.Name;
            FileDefFormatID formatID = this.FormatID;
            short fieldInheritanceBase = this.FieldInheritanceBase;
            bool hasRepresentation = this.HasRepresentation;
            ZPRep zpRep = this.ZpRep;
            BIRep biRep = this.BiRep;
            byte defaultBlank = this.DefaultBlank;
            bool clonedFormat = this.ClonedFormat;
            // The children are built before the element is replaced, so that they still read the
            // element they came from.
            FileDefVersion version = this.Version;
            FileDefText text = this.Text;
            PrintProps printProps = this.PrintProps;
            FormatFieldsCollection fields = this.FieldCollection;
            FormatKeysCollection keys = this.KeyCollection;
            SelOmitCollection selectOmit = this.SelectOmit;

            this.Parent = parent.Element;
            this.CreateElement(true);
            SetAttribute(FormatElement.NmAtt, name ?? string.Empty);
            if (name != FormatElement.Anonymous)
                SetAttribute(FormatElement.FmtIdAtt, formatID.HasValue ? formatID.AsString : FileDefFormatID.DftFmtID);
            if (fieldInheritanceBase > -1)
                SetAttribute(FormatElement.FibAtt, fieldInheritanceBase);
            if (hasRepresentation)
            {
                SetAttribute(FormatElement.ZpAtt, zpRep == ZPRep.AS400 ? FormatElement.ZpAs400 : FormatElement.ZpAscii);
                SetAttribute(FormatElement.MsbfAtt, (biRep & BIRep.MSBF) == BIRep.MSBF ? XsdTrue : XsdFalse);
                SetAttribute(FormatElement.SgnAtt, (biRep & BIRep.SIGNED) == BIRep.SIGNED ? XsdTrue : XsdFalse);
                SetAttribute(FormatElement.DefBlAtt, defaultBlank);
            }
            if (clonedFormat)
                SetAttribute(FormatElement.CfAtt, XsdTrue);

            version.CreateElement(this);
            text.CreateElement(this);
            printProps.CreateElement(this);
            fields.CreateElement(this);
            keys.CreateElement(this);
            selectOmit.CreateElement(this);
            return this.Element;
        }
        #endregion

        private static readonly FormatElement s_name = new FormatElement();
    }
}
