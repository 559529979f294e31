/*
 * Maps the XML elements that describe one record-format field to typed values and writes those
 * values back as XML. Each converter wraps an element under a container node. Its getters read
 * attributes on first use and cache them in nullable or reference fields, and its CreateElement
 * writes the current values under a parent converter's element. FormatFieldAttr sits at the
 * centre: it holds the field name, a FormatFieldType whose child element's name encodes the data
 * type, text, a default value, headings and a reference node. ConcatNode, SubstrNode and CopyNode
 * each embed one or more FormatFieldAttr to describe fields built from source fields. The
 * protected virtual ...Gen properties build the sub-converters, and the protected setters let a
 * subclass preset values; CreateElement reads every value through its getter, so anything not set
 * or read earlier is resolved at that point.
 */
#pragma warning disable 1591

using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Xml;

namespace CYRIVO.DataGate.Common {

    /// <summary>
    /// Wraps the single child of a field-type element. That child's local name selects the
    /// DataTypes value, and the remaining properties come from attributes that only some types
    /// carry.
    /// </summary>
    internal class FormatFieldTypeChild : XmlElementConverter {
        private int? m_dataTypeDummy;
        private DataTypes? m_dataType;
        private int? m_byteLength;
        private int? m_precision;
        private int? m_scale;
        private FormatDef.ZPRep? m_zpRep;
        private FormatDef.BIRep? m_biRep;
        private DbcsFormat? m_dbcs;
        private DateTimeFormat? m_dtFormat;
        private PrintDataElementConverter m_printData;
        private RectangleDef m_rectangle;
        private ClassInfoDef m_classInfo;
        private bool? m_outOfRow;

        /// <summary>
        /// Takes the schema name from the local name of the container's first child, so a non-null
        /// container must have a first child; a null container yields a null name.
        /// </summary>
        private static ISchemaElementName GetElementName(XmlNode container) {
            if (container == null)
                return null;
            return FormatFieldTypeElement.GetElementName(container.FirstChild.LocalName);
        }

        public FormatFieldTypeChild(XmlNode container) : base(container, GetElementName(container)) {
        }

        /// <summary>
        /// Overridable factories for the print sub-converters; each property below calls its
        /// factory only once and keeps the result.
        /// </summary>
        protected virtual Func<PrintDataElementConverter> PrintDataGen {
            get { return () => new PrintDataElementConverter(Element); }
        }

        protected virtual Func<RectangleDef> RectangleGen {
            get { return () => new RectangleDef(Element); }
        }

        protected virtual Func<ClassInfoDef> ClassInfoGen {
            get { return () => new ClassInfoDef(Element); }
        }

        /// <summary>
        /// Starts from the default value and ORs in SIGNED when biRepSigned is true, which it is by
        /// default, and MSBF when biRepMSBF is true, which it is not by default. With neither
        /// attribute present the result is SIGNED alone. With no element the default is returned
        /// without caching, so a later read tries again.
        /// </summary>
        protected FormatDef.BIRep BiRep {
            get {
                if (!m_biRep.HasValue) {
                    if (Element == null)
                        return default(FormatDef.BIRep);
                    FormatDef.BIRep rep = default(FormatDef.BIRep);
                    if (GetXsdBooleanAttribute("biRepSigned", true))
                        rep |= FormatDef.BIRep.SIGNED;
                    if (GetXsdBooleanAttribute("biRepMSBF", false))
                        rep |= FormatDef.BIRep.MSBF;
                    m_biRep = rep;
                }
                return m_biRep.Value;
            }
            set { m_biRep = value; }
        }

        /// <summary>
        /// Resolved from the wrapped element's local name, so Element must be non-null unless a
        /// value has already been set.
        /// </summary>
        public DataTypes FieldType {
            get {
                if (!m_dataType.HasValue)
                    m_dataType = FormatFieldTypeElement.GetElementType(Element.LocalName);
                return m_dataType.Value;
            }
            protected set { m_dataType = value; }
        }

        /// <summary>
        /// Byte length as derived from the type and its attributes, computed once. Char, Hex and
        /// DBCS read byteLength directly, and Unicode doubles charLength, so charLength 10 gives 20
        /// bytes. Boolean is fixed at 2 bytes. Date, Time, Timestamp, Packed and Zoned ask
        /// FieldType for the length of an equivalent field. Any type not listed throws dgErINVTYPE.
        /// </summary>
        public int FieldLength {
            get {
                if (!m_byteLength.HasValue) {
                    switch (this.FieldType) {
                        case DataTypes.Char:
                        case DataTypes.Hex:
                            // The attribute must parse as an xs:int; XmlConvert throws otherwise.
                            m_byteLength = XmlConvert.ToInt32(GetAttribute("byteLength"));
                            break;
                        case DataTypes.DBCS:
                            m_byteLength = XmlConvert.ToInt32(GetAttribute("byteLength"));
                            break;
                        case DataTypes.Unicode:
                            m_byteLength = XmlConvert.ToInt32(GetAttribute("charLength")) * 2;
                            break;
                        case DataTypes.Boolean:
                            m_byteLength = 2;
                            break;
                        case DataTypes.Date:
                            m_byteLength = CYRIVO.DataGate.Common.FieldType.NewDate(DtFormat).ByteLength;
                            break;
                        case DataTypes.Time:
                            m_byteLength = CYRIVO.DataGate.Common.FieldType.NewTime(DtFormat).ByteLength;
                            break;
                        case DataTypes.Timestamp:
                            m_byteLength = CYRIVO.DataGate.Common.FieldType.NewTimestamp().ByteLength;
                            break;
                        case DataTypes.Integer:
                            // Only the exact string "long" gives 4 bytes, and any other value
                            // gives 2, so a missing attribute falls back to "long".
                            string intPrecision = GetAttribute("integerPrecision", (object)"long");
                            m_byteLength = intPrecision == "long" ? 4 : 2;
                            break;
                        case DataTypes.Float:
                            // Only the exact string "float" gives 4 bytes, and anything else gives
                            // 8.
                            string floatPrecision = GetAttribute("floatPrecision", (object)"float");
                            m_byteLength = floatPrecision == "float" ? 4 : 8;
                            break;
                        case DataTypes.Binary:
                            // The storage width follows the digit count: precision 9 gives 4
                            // bytes, while precision 4, or a missing precision that reads as 0,
                            // gives 2.
                            m_byteLength = Precision > 4 ? 4 : 2;
                            break;
                        case DataTypes.Packed:
                            m_byteLength = CYRIVO.DataGate.Common.FieldType.NewPacked(Precision, Scale).ByteLength;
                            break;
                        case DataTypes.Zoned:
                            m_byteLength = CYRIVO.DataGate.Common.FieldType.NewZoned(Precision, Scale).ByteLength;
                            break;
                        case DataTypes.Print:
                            // A print field has no length of its own; it takes its length from the
                            // print data, or 0 when that data is null.
                            m_byteLength = PrintData.IsNull ? 0 : PrintData.FieldLength;
                            break;
                        case DataTypes.NoType:
                            m_byteLength = 0;
                            break;
                        default:
                            throw new dgException(dgErrorNumber.dgErINVTYPE);
                    }
                }
                return m_byteLength.Value;
            }
            protected set { m_byteLength = value; }
        }

        /// <summary>
        /// Uses the "open" format when the attribute is absent. Without an element it returns the
        /// "open" format without caching it.
        /// </summary>
        public DbcsFormat DbcsFormat {
            get {
                if (!m_dbcs.HasValue) {
                    if (Element == null)
                        return DbcsFieldElement.GetFormatEnum("open");
                    string format = GetAttribute("dbcsFormat", (object)"open");
                    m_dbcs = DbcsFieldElement.GetFormatEnum(format);
                }
                return m_dbcs.Value;
            }
            protected set { m_dbcs = value; }
        }

        /// <summary>
        /// Uses "iso" when the attribute is absent. FieldLength depends on this value for Date and
        /// Time fields.
        /// </summary>
        public DateTimeFormat DtFormat {
            get {
                if (!m_dtFormat.HasValue) {
                    if (Element == null)
                        return DateTimeTimestampElement.GetFormatEnum("iso");
                    string format = GetAttribute("dateTimeFormat", (object)"iso");
                    m_dtFormat = DateTimeTimestampElement.GetFormatEnum(format);
                }
                return m_dtFormat.Value;
            }
            protected set { m_dtFormat = value; }
        }

        /// <summary>
        /// Wraps the flag value so that SetBiRepAttributes can test it through BitVector32's mask
        /// indexer.
        /// </summary>
        private BitVector32 BiRepBits {
            get { return new BitVector32((int)BiRep); }
        }

        /// <summary>
        /// A missing or non-integer precision returns 0 without caching, so each later read parses
        /// the attribute again. Scale below follows the same rule.
        /// </summary>
        public int Precision {
            get {
                if (!m_precision.HasValue) {
                    int precision;
                    if (Element == null || !int.TryParse(GetAttribute("precision"), out precision))
                        return 0;
                    m_precision = precision;
                }
                return m_precision.Value;
            }
            protected set { m_precision = value; }
        }

        public int Scale {
            get {
                if (!m_scale.HasValue) {
                    int scale;
                    if (Element == null || !int.TryParse(GetAttribute("scale"), out scale))
                        return 0;
                    m_scale = scale;
                }
                return m_scale.Value;
            }
            protected set { m_scale = value; }
        }

        /// <summary>
        /// Only the exact value "as400" gives AS400; "ascii", a missing attribute or any other
        /// string gives ASCII.
        /// </summary>
        public FormatDef.ZPRep ZpRep {
            get {
                if (!m_zpRep.HasValue) {
                    if (Element == null)
                        return default(FormatDef.ZPRep);
                    string defaultRep = "ascii";
                    string rep = GetAttribute("zpRep", (object)defaultRep);
                    m_zpRep = rep == "as400" ? FormatDef.ZPRep.AS400 : FormatDef.ZPRep.ASCII;
                }
                return m_zpRep.Value;
            }
            protected set { m_zpRep = value; }
        }

        /// <summary>
        /// Created on first access through the overridable factory and kept for the object's
        /// lifetime. ClassInfo and PrintData below work the same way.
        /// </summary>
        public RectangleDef RectangleDef {
            get {
                if (m_rectangle == null)
                    m_rectangle = RectangleGen();
                return m_rectangle;
            }
        }

        public ClassInfoDef ClassInfo {
            get {
                if (m_classInfo == null)
                    m_classInfo = ClassInfoGen();
                return m_classInfo;
            }
        }

        public PrintDataElementConverter PrintData {
            get {
                if (m_printData == null)
                    m_printData = PrintDataGen();
                return m_printData;
            }
        }

        /// <summary>
        /// Only Char, Hex and Unicode can be stored out of row. They are stored that way when the
        /// attribute says so or when the byte length exceeds 8000. For example, Unicode with
        /// charLength 4001 is 8002 bytes, so it is out of row without the attribute. Every other
        /// type is always false.
        /// </summary>
        public bool OutOfRow {
            get {
                if (!m_outOfRow.HasValue) {
                    switch (this.FieldType) {
                        case DataTypes.Char:
                        case DataTypes.Hex:
                        case DataTypes.Unicode:
                            m_outOfRow = XmlConvert.ToBoolean(GetAttribute("outOfRow", (object)XsdFalse)) || FieldLength > 8000;
                            break;
                        default:
                            m_outOfRow = false;
                            break;
                    }
                }
                return m_outOfRow.Value;
            }
            protected set { m_outOfRow = value; }
        }

        /// <summary>
        /// Writes the attribute only when the value is true; false is left out, and reading treats
        /// the absent attribute as false.
        /// </summary>
        private void SetOutOfRowAttribute() {
            if (OutOfRow)
                SetAttribute("outOfRow", XsdTrue);
        }

        /// <summary>
        /// The element name is set from FieldType before the element is created, so the type
        /// round-trips through the name alone. Each branch then writes only the attributes its
        /// reader needs. Boolean, NoType and any other type not listed get no attributes.
        /// </summary>
        public XmlElement CreateElement(XmlElementConverter parent) {
            SetElementName(FormatFieldTypeElement.GetElementName(this.FieldType));
            Parent = parent.Element;
            CreateElement(false);
            switch (this.FieldType) {
                case DataTypes.Unicode:
                    // Undoes the doubling done on read: 20 bytes are written as charLength 10.
                    SetAttribute("charLength", FieldLength / 2);
                    SetOutOfRowAttribute();
                    break;
                case DataTypes.Char:
                case DataTypes.Hex:
                    SetAttribute("byteLength", FieldLength);
                    SetOutOfRowAttribute();
                    break;
                case DataTypes.DBCS:
                    SetAttribute("byteLength", FieldLength);
                    SetAttribute("dbcsFormat", DbcsFieldElement.GetFormatString(this.DbcsFormat));
                    break;
                case DataTypes.Date:
                case DataTypes.Time:
                case DataTypes.Timestamp:
                    SetAttribute("dateTimeFormat", DateTimeTimestampElement.GetFormatString(DtFormat));
                    break;
                case DataTypes.Integer:
                    // Matches the read side: 4 bytes writes "long", and 2 bytes writes "short",
                    // which reads back as 2.
                    SetAttribute("integerPrecision", FieldLength > 2 ? "long" : "short");
                    SetBiRepAttributes();
                    break;
                case DataTypes.Float:
                    // A length of 8 writes "double" and 4 writes "float", both of which read back
                    // to the same length.
                    SetAttribute("floatPrecision", FieldLength > 4 ? "double" : "float");
                    SetBiRepAttributes();
                    break;
                case DataTypes.Binary:
                    // Binary stores no length attribute, because its length is derived again from
                    // precision when read.
                    SetAttribute("precision", Precision);
                    SetAttribute("scale", Scale);
                    SetBiRepAttributes();
                    break;
                case DataTypes.Packed:
                case DataTypes.Zoned:
                    SetAttribute("precision", Precision);
                    SetAttribute("scale", Scale);
                    SetAttribute("zpRep", ZpRep == FormatDef.ZPRep.AS400 ? "as400" : "ascii");
                    break;
                case DataTypes.Print:
                    // Print data is written as three child elements, in this order: rectangle,
                    // class info, then the print data itself.
                    this.RectangleDef.CreateElement(this);
                    ClassInfo.CreateElement(this);
                    PrintData.CreateElement(this);
                    break;
            }
            return Element;
        }

        /// <summary>
        /// bits[1] and bits[2] test the masks 1 and 2, so those numbers must equal the values of
        /// MSBF and SIGNED in FormatDef.BIRep. Both attributes are always written, even when false.
        /// </summary>
        private void SetBiRepAttributes() {
            BitVector32 bits = BiRepBits;
            SetAttribute("biRepMSBF", bits[1] ? XsdTrue : XsdFalse);
            SetAttribute("biRepSigned", bits[2] ? XsdTrue : XsdFalse);
        }
    }

    /// <summary>
    /// Wraps the fieldType element and leaves all type details to a FormatFieldTypeChild built over
    /// that same element.
    /// </summary>
    internal class FormatFieldType : XmlElementConverter {
        private FormatFieldTypeChild m_fftc;

        public FormatFieldType(XmlNode container) : base(container, s_name) {
        }

        /// <summary>
        /// Overridable factory; the child is built over this converter's element, whose first child
        /// names the data type.
        /// </summary>
        protected virtual Func<FormatFieldTypeChild> ChildGen {
            get { return () => new FormatFieldTypeChild(Element); }
        }

        public FormatFieldTypeChild Child {
            get {
                if (m_fftc == null)
                    m_fftc = ChildGen();
                return m_fftc;
            }
            protected set { m_fftc = value; }
        }

        public DataTypes DataType {
            get { return Child.FieldType; }
        }

        public int FieldLength {
            get { return Child.FieldLength; }
        }

        /// <summary>
        /// Creates this element first so that the child can use it as its parent.
        /// </summary>
        public XmlElement CreateElement(XmlElementConverter parent) {
            Parent = parent.Element;
            CreateElement(false);
            Child.CreateElement(this);
            return Element;
        }

        protected static FieldTypeElement s_name = new FieldTypeElement();
    }

    /// <summary>
    /// Holds the field's default value as a string, taken from the value attribute of the
    /// default-value element.
    /// </summary>
    internal class DefaultValueNode : XmlElementConverter {
        private string m_value;

        public DefaultValueNode(XmlNode container, DataTypes fieldType) : base(container, s_name) {
            this.FieldType = fieldType;
        }

        protected DataTypes FieldType { get; }

        /// <summary>
        /// With no element this returns null without caching, so an empty result does not stop a
        /// later read.
        /// </summary>
        public string Value {
            get {
                if (m_value == null) {
                    if (Element == null)
                        return null;
                    m_value = GetAttribute("value");
                }
                return m_value;
            }
            protected set { m_value = value; }
        }

        /// <summary>
        /// Writes the element only when the value is non-empty, so a null or empty default leaves
        /// no element at all.
        /// </summary>
        public XmlElement CreateElement(XmlElementConverter parent) {
            Parent = parent.Element;
            if (!string.IsNullOrEmpty(Value)) {
                CreateElement(false);
                SetAttribute("value", Value);
            }
            return Element;
        }

        private static readonly DefaultValueElement s_name = new DefaultValueElement();
    }

    /// <summary>
    /// Holds the column headings, kept as consecutive sibling elements that share one element name.
    /// </summary>
    internal class HeadingsElementConverter : XmlElementConverter {
        private string[] m_headings;

        public HeadingsElementConverter(XmlNode container) : base(container, s_name) {
        }

        public string[] Headings {
            get {
                if (m_headings == null) {
                    if (Element == null)
                        return null;
                    List<string> headings = new List<string>(3);
                    // Walks forward from the first headings element through matching siblings and
                    // stops after three or when CheckName rejects a sibling. With four consecutive
                    // headings, only the first three are kept.
                    for (XmlElement heading = Element; s_name.CheckName(heading) && headings.Count < 3; heading = heading.NextSibling as XmlElement)
                        headings.Add(XmlElementConverter.GetElementText(heading));
                    m_headings = headings.ToArray();
                }
                return m_headings;
            }
            // Ignores an assignment once headings have been read or set, so the first value wins.
            protected set {
                if (m_headings != null)
                    return;
                m_headings = value;
            }
        }

        /// <summary>
        /// Calls CreateElement and SetElementText once per heading, so the headings are written as
        /// siblings in their stored order; null headings write nothing.
        /// </summary>
        public XmlElement CreateElement(XmlElementConverter parent) {
            Parent = parent.Element;
            IEnumerable<string> headings = Headings ?? Enumerable.Empty<string>();
            foreach (string heading in headings) {
                CreateElement(false);
                SetElementText(heading);
            }
            return Element;
        }

        private static readonly HeadingsElement s_name = new HeadingsElement();
    }

    /// <summary>
    /// Records whether a field refers to another field, which field that is, and which of its parts
    /// are overridden.
    /// </summary>
    internal class ReferenceNode : XmlElementConverter {
        private FieldRefFlags? m_flags;
        private string m_fieldName;

        public ReferenceNode(XmlNode container, bool skipRefInfo) : base(container, s_name) {
            SkipRefInfo = skipRefInfo;
        }

        public bool SkipRefInfo { get; }

        /// <summary>
        /// Built as a bit set from the overridden* attributes. FieldHasRef is always set when an
        /// element is read, so overriddenType alone gives 1 + 4 = 5. A missing element or
        /// SkipRefInfo gives 0 without caching.
        /// </summary>
        public FieldRefFlags Flags {
            get {
                if (!m_flags.HasValue) {
                    if (Element == null || SkipRefInfo)
                        return default(FieldRefFlags);
                    BitVector32 bits = new BitVector32(0);
                    // BitVector32's mask indexer sets the bits of the given mask, which works
                    // because each enum member is a single bit.
                    bits[(int)FieldRefFlags.FieldHasRef] = true;
                    bits[(int)FieldRefFlags.RefName] = GetXsdBooleanAttribute("overriddenName", false);
                    bits[(int)FieldRefFlags.RefType] = GetXsdBooleanAttribute("overriddenType", false);
                    bits[(int)FieldRefFlags.RefDefaultValue] = GetXsdBooleanAttribute("overriddenDefaultValue", false);
                    bits[(int)FieldRefFlags.RefText] = GetXsdBooleanAttribute("overriddenText", false);
                    bits[(int)FieldRefFlags.RefHeadings] = GetXsdBooleanAttribute("overriddenHeadings", false);
                    m_flags = (FieldRefFlags)bits.Data;
                }
                return m_flags.Value;
            }
            protected set { m_flags = value; }
        }

        /// <summary>
        /// True only when every bit in flag is present, so a combined mask asks for all of its bits
        /// at once.
        /// </summary>
        public bool IsSet(FieldRefFlags flag) {
            return (flag & Flags) == flag;
        }

        /// <summary>
        /// Returns null when there is no element or when SkipRefInfo is set, again without caching.
        /// </summary>
        public string FieldName {
            get {
                if (m_fieldName == null) {
                    if (Element == null || SkipRefInfo)
                        return null;
                    m_fieldName = GetAttribute("fieldName");
                }
                return m_fieldName;
            }
            protected set { m_fieldName = value; }
        }

        /// <summary>
        /// Writes nothing unless FieldHasRef is set, so a skipped or absent reference leaves no
        /// element. Otherwise it writes the field name and all five override attributes explicitly,
        /// including the false ones.
        /// </summary>
        public XmlElement CreateElement(XmlElementConverter parent) {
            Parent = parent.Element;
            if ((Flags & FieldRefFlags.FieldHasRef) == FieldRefFlags.FieldHasRef) {
                CreateElement(false);
                BitVector32 bits = new BitVector32((int)Flags);
                SetAttribute("fieldName", FieldName);
                SetAttribute("overriddenName", bits[(int)FieldRefFlags.RefName] ? XsdTrue : XsdFalse);
                SetAttribute("overriddenType", bits[(int)FieldRefFlags.RefType] ? XsdTrue : XsdFalse);
                SetAttribute("overriddenDefaultValue", bits[(int)FieldRefFlags.RefDefaultValue] ? XsdTrue : XsdFalse);
                SetAttribute("overriddenText", bits[(int)FieldRefFlags.RefText] ? XsdTrue : XsdFalse);
                SetAttribute("overriddenHeadings", bits[(int)FieldRefFlags.RefHeadings] ? XsdTrue : XsdFalse);
            }
            return Element;
        }

        private static readonly ReferenceElement s_name = new ReferenceElement();

        /// <summary>
        /// Single-bit values, so that they can be combined and used as BitVector32 masks.
        /// </summary>
        [Flags]
        public enum FieldRefFlags {
            FieldHasRef = 1,
            RefName = 2,
            RefType = 4,
            RefDefaultValue = 8,
            RefText = 16,
            RefHeadings = 32,
        }
    }

    /// <summary>
    /// Describes one field and ties together its name, type, descriptive text, default value,
    /// headings and reference.
    /// </summary>
    internal class FormatFieldAttr : XmlElementConverter {
        private ReferenceNode m_reference;
        private HeadingsElementConverter m_headings;
        private DefaultValueNode m_default;
        private FileDefText m_text;
        private FormatFieldType m_fft;
        private string m_name;

        public FormatFieldAttr(XmlNode container, bool skipRefInfo) : base(container, s_name) {
            SkipRefInfo = skipRefInfo;
        }

        protected virtual Func<FormatFieldType> FieldTypeGen {
            get { return () => new FormatFieldType(Element); }
        }

        protected virtual Func<FileDefText> TextGen {
            get { return () => new FileDefText(Element, s_txtElemName); }
        }

        /// <summary>
        /// Passes DataType in, so building the default-value converter reads the field type first.
        /// </summary>
        protected virtual Func<DefaultValueNode> DefaultValueGen {
            get { return () => new DefaultValueNode(Element, DataType); }
        }

        protected virtual Func<HeadingsElementConverter> HeadingsGen {
            get { return () => new HeadingsElementConverter(Element); }
        }

        /// <summary>
        /// SkipRefInfo is passed on only here; when it is set, the reference reads as empty and is
        /// not written.
        /// </summary>
        protected virtual Func<ReferenceNode> ReferenceGen {
            get { return () => new ReferenceNode(Element, SkipRefInfo); }
        }

        protected bool SkipRefInfo { get; }

        /// <summary>
        /// Reads the name attribute with no null-element guard, so Element must exist unless a name
        /// has been set.
        /// </summary>
        public string Name {
            get {
                if (m_name == null)
                    m_name = GetAttribute("name");
                return m_name;
            }
            protected set { m_name = value; }
        }

        public FormatFieldType FieldType {
            get {
                if (m_fft == null)
                    m_fft = FieldTypeGen();
                return m_fft;
            }
            protected set { m_fft = value; }
        }

        public int FieldLength {
            get { return this.FieldType.FieldLength; }
        }

        public DataTypes DataType {
            get { return this.FieldType.DataType; }
        }

        public FileDefText Text {
            get {
                if (m_text == null)
                    m_text = TextGen();
                return m_text;
            }
        }

        public DefaultValueNode Default {
            get {
                if (m_default == null)
                    m_default = DefaultValueGen();
                return m_default;
            }
        }

        public HeadingsElementConverter Headings {
            get {
                if (m_headings == null)
                    m_headings = HeadingsGen();
                return m_headings;
            }
        }

        public ReferenceNode Reference {
            get {
                if (m_reference == null)
                    m_reference = ReferenceGen();
                return m_reference;
            }
        }

        /// <summary>
        /// Writes the name, then the child elements in this order: type, text, default, headings,
        /// reference. Each sub-converter is created through its factory if it has not been created
        /// yet.
        /// </summary>
        public XmlElement CreateElement(XmlElementConverter parent) {
            Parent = parent.Element;
            CreateElement(true);
            SetAttribute("name", Name);
            this.FieldType.CreateElement(this);
            Text.CreateElement(this);
            Default.CreateElement(this);
            Headings.CreateElement(this);
            this.Reference.CreateElement(this);
            return Element;
        }

        protected static TextElement s_txtElemName = new TextElement("http://schema.cyrivo.com/DataGate/FieldTypeAttr");
        private static readonly FormatFieldAttrElement s_name = new FormatFieldAttrElement();
    }

    /// <summary>
    /// Describes one source of a concatenated field: the index of the source file, the position of
    /// the field in it, and the source field's own description.
    /// </summary>
    internal class ConcatBaseNode : XmlElementConverter {
        private int? m_baseFileIndex;
        private int? m_srcPos;
        private FormatFieldAttr m_ffa;

        /// <summary>
        /// Deferred: one converter is made per matching child element, and only as the sequence is
        /// enumerated.
        /// </summary>
        public static IEnumerable<T> GetAllBases<T>(XmlElement parent, Func<XmlElement, T> generator) where T : ConcatBaseNode {
            foreach (XmlElement baseElement in XmlElementConverterHelpers.GetChildElements(parent, s_name))
                yield return generator(baseElement);
        }

        /// <summary>
        /// Takes an explicit element because a concat may hold several base elements under one
        /// container.
        /// </summary>
        public ConcatBaseNode(XmlNode container, XmlElement element) : base(container, element, s_name) {
        }

        protected virtual Func<FormatFieldAttr> BaseFieldGen {
            // Base fields are always read with reference info, since false is passed for
            // skipRefInfo.
            get { return () => new FormatFieldAttr(Element, false); }
        }

        /// <summary>
        /// Reads srcFileIndex once; the attribute must be a valid xs:int or XmlConvert throws.
        /// </summary>
        public int BaseFileIndex {
            get {
                if (!m_baseFileIndex.HasValue)
                    m_baseFileIndex = XmlConvert.ToInt32(GetAttribute("srcFileIndex"));
                return m_baseFileIndex.Value;
            }
            protected set { m_baseFileIndex = value; }
        }

        public int SourcePosition {
            get {
                if (!m_srcPos.HasValue)
                    m_srcPos = XmlConvert.ToInt32(GetAttribute("srcPosition"));
                return m_srcPos.Value;
            }
            protected set { m_srcPos = value; }
        }

        public FormatFieldAttr BaseField {
            get {
                if (m_ffa == null)
                    m_ffa = BaseFieldGen();
                return m_ffa;
            }
        }

        /// <summary>
        /// Writes the source index and position, then the base field's description as a child
        /// element.
        /// </summary>
        public XmlElement CreateElement(XmlElementConverter parent) {
            Parent = parent.Element;
            CreateElement(false);
            SetAttribute("srcFileIndex", BaseFileIndex);
            SetAttribute("srcPosition", SourcePosition);
            BaseField.CreateElement(this);
            return Element;
        }

        private static readonly ConcatBaseElement s_name = new ConcatBaseElement();
    }

    /// <summary>
    /// Common base for the derived-field nodes, so that a concat, substring or copy can be written
    /// through one abstract CreateElement.
    /// </summary>
    internal abstract class DerivedNodeBase : XmlElementConverter {
        public abstract XmlElement CreateElement(XmlElementConverter parent);

        public DerivedNodeBase(XmlNode container, ISchemaElementName name) : base(container, name) {
        }
    }

    /// <summary>
    /// A field built from several source fields; it holds one ConcatBaseNode per base element.
    /// </summary>
    internal class ConcatNode : DerivedNodeBase {
        private List<ConcatBaseNode> m_children;

        public ConcatNode(XmlNode container) : base(container, s_name) {
        }

        protected virtual Func<XmlElement, ConcatBaseNode> ConcatBaseGen {
            get { return baseElement => new ConcatBaseNode(Element, baseElement); }
        }

        /// <summary>
        /// Enumerates the base elements once into a list; later changes to the XML are not seen
        /// unless the list is replaced through the setter.
        /// </summary>
        public List<ConcatBaseNode> Children {
            get {
                if (m_children == null)
                    m_children = ConcatBaseNode.GetAllBases(Element, ConcatBaseGen).ToList();
                return m_children;
            }
            protected set { m_children = value; }
        }

        /// <summary>
        /// When there are no bases, it writes no element at all rather than an empty one.
        /// </summary>
        public override XmlElement CreateElement(XmlElementConverter parent) {
            Parent = parent.Element;
            if (Children.Any()) {
                CreateElement(false);
                foreach (ConcatBaseNode child in Children)
                    child.CreateElement(this);
            }
            return Element;
        }

        private static readonly ConcatElement s_name = new ConcatElement();
    }

    /// <summary>
    /// A field taken from part of one source field. The source is given by file index and position,
    /// and the part by the start and end attributes.
    /// </summary>
    internal class SubstrNode : DerivedNodeBase {
        private FormatFieldAttr m_baseField;
        private int? m_srcFileIndex;
        private int? m_srcPos;
        private int? m_startIndex;
        private int? m_endIndex;

        public SubstrNode(XmlNode container) : base(container, s_name) {
        }

        protected virtual Func<FormatFieldAttr> BaseFieldGen {
            get { return () => new FormatFieldAttr(Element, false); }
        }

        public FormatFieldAttr BaseField {
            get {
                if (m_baseField == null)
                    m_baseField = BaseFieldGen();
                return m_baseField;
            }
        }

        public int SourceFileIndex {
            get {
                if (!m_srcFileIndex.HasValue)
                    m_srcFileIndex = XmlConvert.ToInt32(GetAttribute("srcFileIndex"));
                return m_srcFileIndex.Value;
            }
            protected set { m_srcFileIndex = value; }
        }

        public int SourcePosition {
            get {
                if (!m_srcPos.HasValue)
                    m_srcPos = XmlConvert.ToInt32(GetAttribute("srcPosition"));
                return m_srcPos.Value;
            }
            protected set { m_srcPos = value; }
        }

        /// <summary>
        /// Reads the start attribute once; it must be a valid xs:int.
        /// </summary>
        public int StartIndex {
            get {
                if (!m_startIndex.HasValue)
                    m_startIndex = XmlConvert.ToInt32(GetAttribute("start"));
                return m_startIndex.Value;
            }
            protected set { m_startIndex = value; }
        }

        /// <summary>
        /// Reads and writes the end attribute, even though the property is named Length.
        /// </summary>
        public int Length {
            get {
                if (!m_endIndex.HasValue)
                    m_endIndex = XmlConvert.ToInt32(GetAttribute("end"));
                return m_endIndex.Value;
            }
            protected set { m_endIndex = value; }
        }

        /// <summary>
        /// Writes every attribute unconditionally, then the base field's description as a child
        /// element.
        /// </summary>
        public override XmlElement CreateElement(XmlElementConverter parent) {
            Parent = parent.Element;
            CreateElement(false);
            SetAttribute("srcFileIndex", SourceFileIndex);
            SetAttribute("srcPosition", SourcePosition);
            SetAttribute("start", StartIndex);
            SetAttribute("end", Length);
            BaseField.CreateElement(this);
            return Element;
        }

        private static readonly SubstrElement s_name = new SubstrElement();
    }

    /// <summary>
    /// A field copied from one source field, located by the index of its source file and its
    /// position in that file.
    /// </summary>
    internal class CopyNode : DerivedNodeBase {
        private int? m_srcFileIndex;
        private int? m_position;
        private FormatFieldAttr m_fieldAttr;

        public CopyNode(XmlNode container) : base(container, s_name) {
        }

        protected virtual Func<FormatFieldAttr> BaseFieldGen {
            get { return () => new FormatFieldAttr(Element, false); }
        }

        public int SourceFileIndex {
            get {
                if (!m_srcFileIndex.HasValue)
                    m_srcFileIndex = XmlConvert.ToInt32(GetAttribute("srcFileIndex"));
                return m_srcFileIndex.Value;
            }
            protected set { m_srcFileIndex = value; }
        }

        public int SourcePosition {
            get {
                if (!m_position.HasValue)
                    m_position = XmlConvert.ToInt32(GetAttribute("srcPosition"));
                return m_position.Value;
            }
            protected set { m_position = value; }
        }

        public FormatFieldAttr FieldAttr {
            get {
                if (m_fieldAttr == null)
                    m_fieldAttr = BaseFieldGen();
                return m_fieldAttr;
            }
        }

        /// <summary>
        /// Writes the source index and position, then the copied field's description as a child
        /// element.
        /// </summary>
        public override XmlElement CreateElement(XmlElementConverter parent) {
            Parent = parent.Element;
            CreateElement(false);
            SetAttribute("srcFileIndex", SourceFileIndex);
            SetAttribute("srcPosition", SourcePosition);
            this.FieldAttr.CreateElement(this);
            return Element;
        }

        private static readonly CopyElement s_name = new CopyElement();
    }
}
#pragma warning restore 1591
