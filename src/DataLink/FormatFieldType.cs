/*
 * Describes a field's data type and byte length. FormatFieldType wraps the field-type element and
 * delegates everything to FormatFieldTypeChild. That child works on the single child element whose
 * local name selects the data type through FormatFieldTypeElement. It derives FieldLength lazily
 * from type-specific attributes and writes a type-code byte, a length short for some types and a
 * type-specific tail. On Read it creates a child element named after the received type and fills
 * its attributes. Boolean and Unicode fields are written differently when the peer's version is
 * below PeerUpgradeVersion.
 */
using CYRIVO.DataGate.Common;
using System.Collections.Specialized;
using System.Xml;

namespace CYRIVO.DataGate.DataLink
{
    internal class FormatFieldTypeChild : XmlElementConverter
    {
        /// <summary>
        /// Peers below this PeerVersion get the older type codes, lengths and extra byte for
        /// Boolean and Unicode fields in Write.
        /// </summary>
        private const int PeerUpgradeVersion = 83886086;

        private DataTypes dataType;
        private int byteLength;

        /// <summary>
        /// If the container already has a first child, the converter switches to that child's
        /// element name and fetches it, so Element becomes the existing type element. Otherwise it
        /// keeps the given name, with type NoType and length 0 until they are computed or read.
        /// </summary>
        public FormatFieldTypeChild(XmlNode container, ISchemaElementName name)
            : base(container, name)
        {
            dataType = DataTypes.NoType;
            byteLength = 0;
            if (container != null && container.FirstChild != null)
            {
                string childName = container.FirstChild.LocalName; // "charField" etc
                ISchemaElementName childElementName = FormatFieldTypeElement.GetElementName(childName);
                SetElementName(childElementName);
                GetCurrentElement(); //  Go fetch the XmlElement!
            }
        }

        private FormatDef.ZPRep GetXmlZPRep()
        {
            string defString = "ascii";
            string s =  GetAttribute("zpRep", defString);
            // Only the exact text as400 selects that representation; any other value, or a missing
            // attribute, gives ascii.
            return (s == "as400") ? FormatDef.ZPRep.as400 : FormatDef.ZPRep.ascii;
        }

        /// <summary>
        /// Builds the binary representation flags from two XSD boolean attributes, where signed
        /// defaults to true and MSBF to false. An element with neither attribute yields SIGNED
        /// alone. One with biRepSigned false and biRepMSBF true yields MSBF alone.
        /// </summary>
        private FormatDef.BIRep GetXmlBIRep()
        {
            // default is assumed to be true unless explicitly specified otherwise. 
            bool biRepSigned = GetXsdBooleanAttribute("biRepSigned", true);
            bool biRepMSBF = GetXsdBooleanAttribute("biRepMSBF", false);

            FormatDef.BIRep bi = 0;
            if (biRepSigned)
                bi |= FormatDef.BIRep.SIGNED;

            if (biRepMSBF)
                bi |= FormatDef.BIRep.MSBF;

            return bi;
        }

        public DataTypes FieldType
        {
            get
            {
                // The type is cached once found, but while it is NoType the lookup runs again on
                // every call. The lookup reads the local name of Parent's first child element.
                if (dataType == DataTypes.NoType)
                {
                    XmlElement childElement = Parent.FirstChild as XmlElement;
                    if (childElement != null)
                    {
                        dataType = FormatFieldTypeElement.GetElementType(childElement.LocalName);
                    }
                }
                return dataType;
            }
        }

        public int FieldLength
        {
            get
            {
                // The length is cached in byteLength, and a zero result is recomputed on the next
                // call. A null Element returns 0, and types not listed below stay 0.
                if (byteLength == 0 && Element != null)
                {
                    DataTypes ft = FieldType;
                    switch (ft)
                    {
                        case DataTypes.Char:
                        case DataTypes.Hex:
                                byteLength = int.Parse(GetAttribute("byteLength"));
                            break;
                        case DataTypes.DBCS:
                                byteLength = int.Parse(GetAttribute("byteLength"));
                            break;
                        case DataTypes.Unicode:
                            // Unicode stores a character count, so the byte length doubles it: a
                            // charLength of 10 gives 20.
                            byteLength = int.Parse(GetAttribute("charLength")) * 2;
                            break;
                        case DataTypes.Boolean:
                            // A Boolean field counts as two bytes when its length is computed from
                            // the element.
                            byteLength = 2;
                            break;
                        case DataTypes.Date:
                        case DataTypes.Time:
                        case DataTypes.Timestamp:
                            string dtFormat = "iso";
                            string dateFieldFormat = GetAttribute("dateTimeFormat", dtFormat);
                            // A missing dateTimeFormat is treated as iso, and the length comes
                            // from the date, time or timestamp field class for that format.
                            DateTimeFormat format = DateTimeTimestampElement.GetFormatEnum(dateFieldFormat);

                            ft = FieldType;
                            switch (ft)
                            {
                                case DataTypes.Timestamp: byteLength = TimestampField.GetByteLength(format); break;
                                case DataTypes.Time: byteLength = TimeField.GetByteLength(format); break;
                                case DataTypes.Date: byteLength = DateField.GetByteLength(format); break;
                            }
                            break;
                        case DataTypes.Integer:
                            string precision = GetAttribute("integerPrecision", "long");
                            // Any integerPrecision other than long, including short, gives 2
                            // bytes.
                            byteLength = (precision == "long") ? 4 : 2; // at this point assume it's either 2 or 4 bytes in length
                            break;
                        case DataTypes.Float:
                            string floatPrecision = GetAttribute("floatPrecision", "float");
                            // A floatPrecision of float gives 4 bytes, and any other value gives
                            // 8.
                            byteLength = (floatPrecision == "float") ? 4 : 8;
                            break;
                        case DataTypes.Binary:
                            int precision2 = int.Parse(GetAttribute("precision"));
                            // A precision above 4 digits takes 4 bytes: precision 9 gives 4 and
                            // precision 4 gives 2.
                            byteLength = (precision2 > 4) ? 4 : 2; // at this point assume it's either 2 or 4 bytes in length
                            break;
                        case DataTypes.Packed:
                            // The packed length comes from PackedField with the precision and a
                            // scale that defaults to 0. Null is passed here, while Read passes the
                            // link.
                            PackedField pf = new PackedField(int.Parse(GetAttribute("precision")),
                                                            int.Parse(GetAttribute("scale", 0)),0);
                            byteLength = pf.GetByteLength(null);
                            break;
                        case DataTypes.Zoned:
                            ZonedField zf = new ZonedField(int.Parse(GetAttribute("precision")),
                                                            int.Parse(GetAttribute("scale", 0)),0);
                            // The byte length equals the precision, so precision 7 gives 7.
                            byteLength = zf.Precision;
                            break;
                        case DataTypes.Print:
                            PrintDataElement printDataElement = new PrintDataElement(Element);
                            // A print field takes the length of the field type nested inside its
                            // print-data element.
                            byteLength = printDataElement.FieldLength;
                            break;
                    }
                }

                return byteLength;
            }
        }

        //----------------------------------------------------------------
        //  Persistance handling
        //----------------------------------------------------------------
        public override void Write(DataLink dl)
        {
            // Older peers expect a different type code for boolean fields.
            if (FieldType == DataTypes.Boolean && (int)dl.PeerVersion < PeerUpgradeVersion)
            {
                // The fixed codes 1 for Boolean and 12 for Unicode replace the DataTypes value
                // only for older peers. Newer peers and all other types get the enum value cast to
                // a byte.
                dl.PutByte(1);
            }
            else if (FieldType == DataTypes.Unicode && (int)dl.PeerVersion < PeerUpgradeVersion)
            {
                dl.PutByte(12);
            }
            else
            {
                dl.PutByte((byte)FieldType);
            }

            // Only Char, Hex, DBCS, Unicode and Boolean send a length short; the other types go
            // straight to their tail below.
            switch (FieldType)
            {
                case DataTypes.Char:
                case DataTypes.Hex:
                case DataTypes.DBCS:
                    dl.PutShort(FieldLength); // put the byte length
                    break;
                case DataTypes.Unicode:
                    if ((int)dl.PeerVersion >= PeerUpgradeVersion)
                    {
                        // Newer peers get the character count: a 20-byte Unicode field sends 10,
                        // where an older peer would get 20.
                        dl.PutShort(FieldLength / 2); // put the character length
                    }
                    else
                    {
                        dl.PutShort(FieldLength); // put the byte length
                    }
                    break;
                case DataTypes.Boolean:
                    if ((int)dl.PeerVersion < PeerUpgradeVersion)
                    {
                        // Older peers get a Boolean length of 1. Newer peers get FieldLength,
                        // which is 2 when computed from the element.
                        dl.PutShort(1);
                    }
                    else
                    {
                        dl.PutShort(FieldLength); // put the byte length
                    }
                    break;
            }

            // This switch writes the type-specific tail; Char, Hex and Boolean have none.
            switch (FieldType)
            {
                case DataTypes.DBCS:
                    // A missing dbcsFormat is treated as open.
                    string dbcsFieldFormat = GetAttribute("dbcsFormat", "open");
                    DbcsFormat format = DbcsFieldElement.GetFormatEnum(dbcsFieldFormat);
                    dl.PutByte((byte)format);
                    break;

                case DataTypes.Unicode:
                    if ((int)dl.PeerVersion < PeerUpgradeVersion)
                    {
                        // Older peers get an extra fixed byte 5 after the Unicode length, and
                        // newer peers get no tail.
                        dl.PutByte(5);
                    }
                    break;

                case DataTypes.Date:
                case DataTypes.Time:
                case DataTypes.Timestamp:
                    string dtFormat = "iso";
                    string dateFieldFormat = GetAttribute("dateTimeFormat", dtFormat);
                    DateTimeFormat dateTimeFormat = DateTimeTimestampElement.GetFormatEnum(dateFieldFormat);
                    dl.PutByte((byte)dateTimeFormat);
                    break;

                case DataTypes.Float:
                case DataTypes.Integer:
                    dl.PutByte((byte)GetXmlBIRep());
                    break;

                case DataTypes.Packed:
                case DataTypes.Zoned:
                case DataTypes.Binary:
                    int precision = int.Parse(GetAttribute("precision"));
                    int scale = int.Parse(GetAttribute("scale", 0));
                    // Sends the integer digits and the scale rather than the precision: precision
                    // 9 with scale 2 sends 7, then 2.
                    dl.PutByte(precision - scale);
                    dl.PutByte(scale);
                    switch (FieldType)
                    {
                        case DataTypes.Packed:
                        case DataTypes.Zoned:
                            // Packed and zoned fields add their representation as a long, while
                            // binary fields add the flags byte.
                            dl.PutLong((int)GetXmlZPRep());
                            break;
                        case DataTypes.Binary:
                            dl.PutByte((byte)GetXmlBIRep());
                            break;
                    }
                    break;
                case DataTypes.Print:
                    //Pass upper left corner of print file rectangle
                    RectangleDef defrect1 = new RectangleDef(Element);
                    // A print field sends its rectangle, class information and nested print-data
                    // block, in that order.
                    defrect1.Write(dl);
                    //Since we get to a print file data field after we have read all of the screen
                    //  DSPF fields we can pass this stuff in a simplified format.
                    ClassInfoDef classInfo1 = new ClassInfoDef(Element);
                    classInfo1.Write(dl);
                    PrintDataElement printData1 = new PrintDataElement(Element);
                    printData1.Write(dl);
                    break;
            }
        }

        public override void Read(DataLink dl)
        {
            // The type byte is taken as a DataTypes value and selects both the child element name
            // and which parts follow.
            dataType = (DataTypes)dl.GetByte();
            SetElementName(FormatFieldTypeElement.GetElementName(dataType));
            CreateElement();

            switch (dataType)
            {
                case DataTypes.Unicode:
                    int charlen = dl.GetShort(); // get the Unicode character length

                    // Store the byte length as char length * 2. 
                    byteLength = charlen * 2;

                    SetAttribute("charLength", charlen);
                    break;
                case DataTypes.Boolean:
                    // Boolean keeps the received length but stores no attribute for it.
                    byteLength = dl.GetShort();
                    break;
                case DataTypes.Char:
                case DataTypes.Hex:
                    byteLength = dl.GetShort(); // get the byte length which is the same as the character length
                    SetAttribute("byteLength", byteLength);
                    break;
                case DataTypes.DBCS:
                    byteLength = dl.GetShort();
                    SetAttribute("byteLength", byteLength);
                    // For DBCS the length comes before the format byte.
                    DbcsFormat format = (DbcsFormat)dl.GetByte();
                    SetAttribute("dbcsFormat", DbcsFieldElement.GetFormatString(format));
                    break;
                case DataTypes.Date:
                case DataTypes.Time:
                case DataTypes.Timestamp:
                    DateTimeFormat dateTimeFormat = (DateTimeFormat)dl.GetByte();
                    // Format codes outside 2 to 10 fall back to ISO before any length is derived.
                    if ((int)dateTimeFormat < 2 || (int)dateTimeFormat > 10)
                        dateTimeFormat = DateTimeFormat.ISO;

                    switch (dataType)
                    {
                        case DataTypes.Timestamp:
                            byteLength = TimestampField.GetByteLength(dateTimeFormat);
                            // The timestamp length uses the received format, but the element
                            // always records ISO.
                            dateTimeFormat = DateTimeFormat.ISO;
                            break;
                        case DataTypes.Time:
                            byteLength = TimeField.GetByteLength(dateTimeFormat);
                            break;
                        case DataTypes.Date:
                        default:
                            byteLength = DateField.GetByteLength(dateTimeFormat);
                            break;
                    }
                    SetAttribute("dateTimeFormat", DateTimeTimestampElement.GetFormatString(dateTimeFormat));
                    break;
                case DataTypes.Integer:
                    byteLength = dl.GetShort(); // at this point, it's either 2 or 4 bytes in length
                    // A length above 2 is stored as long, and 2 or less as short.
                    SetAttribute("integerPrecision", (byteLength > 2) ? "long" : "short");
                    // Indexing BitVector32 with an int treats the index as a mask, so each BIRep
                    // value tests its own bit of the received byte.
                    BitVector32 bvInt = new BitVector32(dl.GetByte());
                    SetAttribute("biRepMSBF", bvInt[(int)FormatDef.BIRep.MSBF] ? XsdTrue : XsdFalse);
                    SetAttribute("biRepSigned", bvInt[(int)FormatDef.BIRep.SIGNED] ? XsdTrue : XsdFalse);
                    break;
                case DataTypes.Float:
                    byteLength = dl.GetShort();
                    // A length above 4 is stored as double, and 4 or less as float.
                    SetAttribute("floatPrecision", (byteLength > 4) ? "double" : "float");
                    BitVector32 bvFloat = new BitVector32(dl.GetByte());
                    SetAttribute("biRepMSBF", bvFloat[(int)FormatDef.BIRep.MSBF] ? XsdTrue : XsdFalse);
                    SetAttribute("biRepSigned", bvFloat[(int)FormatDef.BIRep.SIGNED] ? XsdTrue : XsdFalse);
                    break;
                case DataTypes.Packed:
                case DataTypes.Zoned:
                case DataTypes.Binary:
                    int integerDigits = dl.GetByte();
                    int scale = dl.GetByte();

                    // Integer digits plus scale give the precision: 7 and 2 give 9.
                    int precision = integerDigits + scale;

                    switch (dataType)
                    {
                        case DataTypes.Binary:
                            // Follows the same rule as FieldLength, so precision 9 gives 4 bytes.
                            byteLength = (precision > 4) ? 4 : 2; // at this point, it's either 2 or 4 bytes in length
                            SetAttribute("precision", precision);
                            SetAttribute("scale", scale);
                            BitVector32 bv = new BitVector32(dl.GetByte());
                            SetAttribute("biRepMSBF", bv[(int)FormatDef.BIRep.MSBF] ? XsdTrue : XsdFalse);
                            SetAttribute("biRepSigned", bv[(int)FormatDef.BIRep.SIGNED] ? XsdTrue : XsdFalse);
                            break;
                        case DataTypes.Packed:
                            PackedField pf = new PackedField(precision, scale,0);
                            // Unlike FieldLength, this call passes the link to GetByteLength. The
                            // stored attributes come from PackedField's own Precision and Scale.
                            byteLength = pf.GetByteLength(dl);
                            SetAttribute("precision", pf.Precision);
                            SetAttribute("scale", pf.Scale);
                            SetAttribute("zpRep", (FormatDef.ZPRep)dl.GetLong());
                            break;
                        case DataTypes.Zoned:
                            ZonedField zf = new ZonedField(precision, scale,0);
                            // The zoned length equals the precision, as in FieldLength.
                            byteLength = zf.Precision;
                            SetAttribute("precision", zf.Precision);
                            SetAttribute("scale", zf.Scale);
                            SetAttribute("zpRep", (FormatDef.ZPRep)dl.GetLong());
                            break;
                    }
                    break;
                case DataTypes.Print:
                    //Pass upper left corner of print file rectangle
                    RectangleDef defrect1 = new RectangleDef(Element);
                    defrect1.Read(dl);
                    //Since we get to a print file data field after we have read all of the screen
                    //  DSPF fields we can pass this stuff in a simplified format.
                    ClassInfoDef classInfo1 = new ClassInfoDef(Element);
                    classInfo1.Read(dl);
                    PrintDataElement printData1 = new PrintDataElement(Element);
                    printData1.Read(dl);
                    // The print field's length is the length of its nested print-data field.
                    byteLength = printData1.FieldLength;
                    break;
            }
        }
    }

    internal class FormatFieldType : XmlElementConverter
    {
        /// <summary>
        /// Does all the work; Read rebuilds it over the newly created element.
        /// </summary>
        private FormatFieldTypeChild fftc;
        private static CYRIVO.DataGate.Common.FieldTypeElement name = new CYRIVO.DataGate.Common.FieldTypeElement();

        public FormatFieldType(XmlNode container) : base(container, name)
        {
            // Built over this converter's element, starting from the field-type name until the
            // child's constructor finds the actual type element.
            fftc = new FormatFieldTypeChild(Element, name);
        }

        public DataTypes FieldType
        {
            get
            {
                return fftc.FieldType;
            }
        }

        public int FieldLength
        {
            get
            {
                return fftc.FieldLength;
            }
        }

        //----------------------------------------------------------------
        //  Persistance handling
        //----------------------------------------------------------------
        public override void Write(DataLink dl)
        {
            fftc.Write(dl);
        }

        public override void Read(DataLink dl)
        {
            CreateElement();
            // The child is rebuilt after CreateElement so it works under the new element rather
            // than the one the constructor saw.
            fftc = new FormatFieldTypeChild(Element, name);
            fftc.Read(dl);
        }
    }
}
