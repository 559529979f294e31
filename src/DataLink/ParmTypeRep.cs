/*
 * Describes the data types of program parameters and moves their values between .NET objects and a
 * byte buffer. It can also carry type definitions over a DataLink stream or XML. ParmTypeRep is
 * built through one of its New factories. The factory picks a subclass by data type, fills the
 * length, precision or format, and only then builds a translator (AdgField) from those values. A
 * ParmLocator that the rep shares with the translator receives each element's byte offset just
 * before every conversion call. StructType holds named members at offsets that it works out when a
 * DataLink is assigned. It resolves a SubParmName path down to a leaf member, which does the
 * conversion.
 */
using System;
using System.Collections;
using System.Xml;
using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.Client.Properties;

namespace CYRIVO.DataGate.DataLink
{
    /// <summary>
    /// Base of all parameter type reps. A subclass supplies IntegralByteLength and the XML
    /// attributes for its type. It overrides the virtual property setters it supports and leaves
    /// the others as no-ops.
    /// </summary>
    internal abstract class ParmTypeRep : Serializeable
    {
        /// <summary>
        /// Lowest PeerVersion value at which Ucs2TransportCharType and ZonedType use their
        /// two-bytes-per-character layout. Both also require a Ucs2Translator.
        /// </summary>
        protected const int MinUcs2PeerVersion = 0x06000000;

        public readonly DataTypes adgType;
        /// <summary>
        /// Element count, always at least 1. A non-array rep still has 1, so DataByteLength equals
        /// IntegralByteLength.
        /// </summary>
        public int cElements;

        /// <summary>
        /// Translator built by NewTranslator. It stays null for Structured, so StructType overrides
        /// every method that would use it.
        /// </summary>
        protected AdgField xlat;
        /// <summary>
        /// Locator shared with xlat. SetOffset writes the element offset here, and xlat reads it
        /// during the conversion that follows.
        /// </summary>
        protected  ParmLocator loc;
        public string name;
        /// <summary>
        /// True only when a positive element count was given. It decides whether SetOffset and
        /// StructType.GetMember use a SubParmName index.
        /// </summary>
        public bool isArray;

        /// <summary>
        /// Gives the lowercase text written as the "usage" attribute. ReadXml parses that attribute
        /// case-insensitively, so every direction round-trips.
        /// </summary>
        internal static string  GetDataDirectionAsString(DataDirection dir)
        {
            switch (dir)
            {
                case DataDirection.Input:
                    return "input";
                case DataDirection.InputOutput:
                    return "inputoutput";
                case DataDirection.None:
                    return "none";
                case DataDirection.Output:
                    return "output";
                default:
                    throw new ArgumentOutOfRangeException("dir");
            }
        }

        /// <summary>
        /// Reads one type definition that Write produced. The type byte comes first; the remaining
        /// fields are read by the instance Read.
        /// </summary>
        internal static ParmTypeRep New(string name, DataLink dl)
        {
            // Only DataType is set here, so the subclass is built from a default FieldType. Read
            // then overwrites the length, precision or format from the stream.
            var typ = new FieldType{ DataType = (DataTypes)dl.GetByte()};
            var ptr = NewInternal(name, 0, typ);
            ptr.Read(dl);
            // Runs after Read because the translator copies VectorLength, Precision, Scale or
            // DateTimeFormat when it is built.
            ptr.NewTranslator();
            return ptr;
        }

        /// <summary>
        /// Builds a rep from the current "data" or "struct" element. With a non-null parent, the
        /// "usage" attribute also sets the parent's direction.
        /// </summary>
        internal static ParmTypeRep New(XmlReader xr, ProgParm parent)
        {
            var sName = xr["name"];
            if (sName == null) sName = "";
            var sDataType = xr["type"];

            var typ = new FieldType();
            // A "data" element is accepted only with a non-empty type attribute, matched to
            // DataTypes ignoring case. Any other element, or a "data" element without a type,
            // raises XmlException.
            if (sDataType != null && sDataType.Length > 0  && xr.Name == "data")
                typ.DataType = (DataTypes)Enum.Parse(typeof(DataTypes), sDataType, true);
            else if (xr.Name == "struct")
                typ.DataType = DataTypes.Structured;
            else 
                throw new XmlException(String.Format(MiscMessages.Culture, MiscMessages.ParmTypeRep_AttrMissingFmt, "struct")); 

            var ptr = NewInternal(sName, 0, typ);
            ptr.ReadXml(xr, parent);
            ptr.NewTranslator();
            return ptr;
        }

        /// <summary>
        /// Builds a rep directly from a FieldType. A cElems of 0 gives a non-array rep of one
        /// element; 3 gives an array of three.
        /// </summary>
        public static ParmTypeRep New(string name, int cElems, FieldType type)
        {
            var ptr = NewInternal(name, cElems, type);
            ptr.NewTranslator();
            return ptr;
        }

        /// <summary>
        /// Maps the data type to its subclass and passes the FieldType values that subclass needs.
        /// NoType, and any value not listed, raises ArgumentOutOfRangeException.
        /// </summary>
        private static ParmTypeRep NewInternal(string name, int cElems, FieldType type)
        {
            ParmTypeRep ptr;
            switch (type.DataType)
            {
                case DataTypes.Binary:
                    ptr = new BinType(type.Precision, type.Scale);
                    break;
                case DataTypes.Hex:
                case DataTypes.DontCare:
                    ptr = new VecType(type.DataType, type.ByteLength);
                    break;
                case DataTypes.Char:
                    ptr = new Ucs2TransportCharType(type.DataType, type.ByteLength);
                    break;
                case DataTypes.Date:
                    ptr = new DateType(type.DateTime);
                    break;
                case DataTypes.DBCS:
                    ptr = new DbcsType(type.ByteLength, type.Dbcs);
                    break;
                case DataTypes.Float:
                    ptr = new FloatType(type.ByteLength);
                    break;
                case DataTypes.Integer:
                    ptr = new IntType(type.ByteLength);
                    break;
                case DataTypes.Packed:
                    ptr = new PackedType(type.Precision, type.Scale);
                    break;
                case DataTypes.Time:
                    ptr = new TimeType(type.DateTime);
                    break;
                case DataTypes.Timestamp:
                    ptr = new TimestampType(type.DateTime);
                    break;
                case DataTypes.Zoned:
                    ptr = new ZonedType(type.Precision, type.Scale);
                    break;
                case DataTypes.Structured:
                    // A struct starts with no members. Members come later through AppendMember or
                    // through binary or XML reading.
                    ptr = new StructType(new ParmTypeRep[0]);
                    break;
                case DataTypes.Byte:
                    ptr = new ByteType();
                    break;
                case DataTypes.NoType:
                default:
                    throw new ArgumentOutOfRangeException("type");
            }
            ptr.name = name;
            ptr.isArray = cElems > 0;
            // A non-positive count still gives one element, which keeps the byte length and
            // ZeroValue loop non-empty.
            ptr.cElements = Math.Max(1, cElems);
            return ptr;
        }

        /// <summary>
        /// Picks the translator from the type's current properties. For example, Binary with
        /// precision 7 fails the &lt; 5 test and passes the &lt; 10 test, so it gets Bin4Field.
        /// That agrees with BinType's 4-byte IntegralByteLength.
        /// </summary>
        private void NewTranslator()
        {
            // Replaces the locator made in the constructor, so the translator built below gets
            // this new instance.
            loc = new ParmLocator(this);
            switch (adgType)
            {
                case DataTypes.Char:
                case DataTypes.DBCS:
                    xlat = new CharField(VectorLength, loc);
                    break;
                case DataTypes.Packed:
                    xlat = new PackedField(Precision, Scale, loc);
                    break;
                case DataTypes.Zoned:
                    xlat = new ZonedField(Precision, Scale, loc);
                    break;
                case DataTypes.Binary:
                    xlat = Precision < 5 ? (AdgField)new Bin2Field(Scale, loc)
                         : Precision < 10 ? new Bin4Field(Scale, loc)
                         : new Bin8Field(Scale, loc);
                    break;
                case DataTypes.Float:
                    // A 4-byte Float gets FloatField and an 8-byte one DoubleField. Integer
                    // likewise splits 2 and 4 bytes between ShortField and IntField.
                    xlat = VectorLength < 8 ? (AdgField)new FloatField(loc) : new DoubleField(loc);
                    break;
                case DataTypes.Integer:
                    xlat = VectorLength < 4 ? (AdgField)new ShortField(loc) : new IntField(loc);
                    break;
                case DataTypes.Date:
                    // The Julian format has its own translator. Every other date format goes to
                    // DateField with that format.
                    xlat = DateTimeFormat != DateTimeFormat.JUL ? (AdgField)new DateField(DateTimeFormat, loc) : new JulianDateField(loc);
                    break;
                case DataTypes.Time:
                    xlat = new TimeField(DateTimeFormat, loc);
                    break;
                case DataTypes.Timestamp:
                    xlat = new TimestampField(loc);
                    break;
                case DataTypes.Hex:
                case DataTypes.DontCare:
                    xlat = new HexField(VectorLength, loc);
                    break;
                case DataTypes.Byte:
                    xlat = new ByteField(loc);
                    break;
                default:
                    // Structured reaches this case and gets no translator.
                    xlat = null;
                    break;
            }
        }

        /// <summary>
        /// Scalar reps ignore the path and always use element 0. Arrays take the current index of
        /// the SubParmName.
        /// </summary>
        protected void SetOffset(int oBuffer, SubParmName subParm)
        {
            int i = isArray ? subParm.CurrentIndex : 0;
            loc.SetOffset(oBuffer, i);
        }

        /// <summary>
        /// Writes the translator's zero value into each element in turn. For 3 elements of a 4-byte
        /// integer at offset 0, it writes at offsets 0, 4 and 8.
        /// </summary>
        public virtual void ZeroValue(byte[] data,  int offset, IDataLinkProps dl) 
        {
            object o = xlat.GetZeroValue(CLRType);
            for (int i = 0; i < cElements; ++i)
            {
                loc.SetOffset(offset, i);
                xlat.FromObject(data, o, dl);
            }
        }

        /// <summary>
        /// Comes from the translator, so it needs NewTranslator to have produced one.
        /// </summary>
        public Type CLRType { get { return xlat.NaturalCLRType; } }


        /// <summary>
        /// The offset must be set first because xlat reads its position from the shared locator.
        /// </summary>
        public virtual object ToObject(byte[] buffer, int oBuffer, IDataLinkProps dl, Type objType, SubParmName subParm)
        {
            SetOffset(oBuffer, subParm);
            return xlat.ToObject(buffer, dl, objType);
        }

        public virtual void FromObject(byte[] buffer, int oBuffer, IDataLinkProps dl, object obj, SubParmName subParm)
        {
            SetOffset(oBuffer, subParm);
            xlat.FromObject(buffer, obj, dl);
        }

        /// <summary>
        /// For example, a 5-element array of 4-byte integers occupies 20 bytes.
        /// </summary>
        public int DataByteLength { get { return cElements * IntegralByteLength; } }

        // characters or bytes
        public abstract int IntegralByteLength { get; }
        /// <summary>
        /// The setters below are no-ops here, so setting a property a type does not support is
        /// silently ignored.
        /// </summary>
        public virtual int VectorLength { get { return 0; } set { } }
        public virtual DbcsFormat DbcsFormat { get { return DbcsFormat.None; } set { } }
        public virtual DateTimeFormat DateTimeFormat { get { return DateTimeFormat.ISO; } set { } }
        public virtual int Precision { get { return 0; } set { } }
        public virtual int Scale { get { return 0; } set { } }

        // For structs only
        public virtual ParmTypeRep[] GetMembers() { return null; }
        public virtual void AppendMember(ParmTypeRep ptr) { throw new NotSupportedException(); }
        public virtual void RemoveAllMembers() { }

        #region Serialize/Deserialize

        /// <summary>
        /// Wire layout is the type byte, the element count as a long, then the subclass fields.
        /// Read and New(string, DataLink) consume them in the same order.
        /// </summary>
        public void Write(DataLink dl)
        {
            dl.PutByte((int)adgType);
            dl.PutLong(cElements);
            WriteEx(dl);
        }

        protected virtual void WriteEx(DataLink dl)
        {
        }

        /// <summary>
        /// Expects the type byte to have been consumed already by New(string, DataLink).
        /// </summary>
        public void Read(DataLink dl)
        {
            cElements = dl.GetLong();
            ReadEx(dl);
        }

        protected virtual void ReadEx(DataLink dl)
        {
        }

        public virtual void ReadXml(XmlReader xr, ProgParm parent)
        {
            var sCElems = xr["count"];
            // A missing or empty count gives 0. For example, count="5" yields an array of 5, while
            // no count or count="0" yields a single non-array element.
            cElements = sCElems != null && sCElems.Length > 0 
                      ? int.Parse(sCElems, System.Globalization.NumberFormatInfo.InvariantInfo)
                      : 0;
            isArray = cElements > 0;
            cElements = Math.Max(cElements, 1);
            // The direction defaults to InputOutput. The "usage" attribute overrides it, matched
            // to DataDirection ignoring case.
            if (parent != null)
            {
                parent.Direction = DataDirection.InputOutput;
                string sDir = xr["usage"];
                if (sDir != null && sDir.Length > 0)
                    parent.Direction = (DataDirection)Enum.Parse(typeof(DataDirection), sDir, true); 
                else 
                    parent.Direction = DataDirection.InputOutput;
            }
            // Subclass attributes are read last, after the count and direction.
            ReadXmlEx(xr);
        }

        protected abstract void ReadXmlEx(XmlReader xr);

        /// <summary>
        /// Writes a "data" element. Count appears only for arrays and usage only when a parent is
        /// given, which matches the defaults ReadXml assumes.
        /// </summary>
        public virtual void WriteXml(XmlWriter xw, ProgParm parent)
        {
            xw.WriteStartElement("data");
            if (name != null && name.Length > 0)
                xw.WriteAttributeString("name", name);
            var format = FormatFieldTypeElement.GetElementName(adgType);
            xw.WriteAttributeString("type", format.DataTypeName);
            if (isArray)
                xw.WriteAttributeString("count", cElements.ToString(System.Globalization.NumberFormatInfo.InvariantInfo));
            if (parent != null)
                xw.WriteAttributeString("usage", GetDataDirectionAsString(parent.Direction));
            WriteXmlEx(xw, parent);
            xw.WriteEndElement();
        }

        protected abstract void WriteXmlEx(XmlWriter xw, ProgParm parent);

        #endregion

        #region Active DataLink


        /// <summary>
        /// No-op by default. Types whose byte size depends on the peer override it, namely
        /// character, date/time, zoned and struct types.
        /// </summary>
        public virtual IDataLinkProps DataLink { set { } }

        #endregion 

        protected ParmTypeRep(DataTypes dt)
        {
            adgType = dt;
            loc = new ParmLocator(this);
        }

        /// <summary>
        /// Keeps a reference to its owner rather than a size, so it always uses the current
        /// IntegralByteLength. A later DataLink assignment changes that length.
        /// </summary>
        protected class ParmLocator : AdgFieldLocator
        {
            readonly  ParmTypeRep m_ptr;
            public ParmLocator(ParmTypeRep ptr) : base(0) { m_ptr = ptr; }
            /// <summary>
            /// For example, a 4-byte element at buffer offset 10 with index 3 is placed at 10 + 4 *
            /// 3 = 22.
            /// </summary>
            public void SetOffset(int oBuf, int index) { DataOffset = oBuf + (m_ptr.IntegralByteLength * index); }
        }


        #region Simple vector types

        /// <summary>
        /// Fixed-length type whose length is held in bytes. Its stream extra is that length as a
        /// long, and its XML extra is the required "length" attribute.
        /// </summary>
        class VecType : ParmTypeRep
        {
            protected int m_cBytes;

            public VecType(DataTypes dt, int vecLength) : base(dt) 
            {
                m_cBytes = vecLength;
            }

            public override int IntegralByteLength { get { return m_cBytes; } }
            public override int VectorLength { get { return m_cBytes; } set { m_cBytes = value; } }

            protected override void WriteEx(DataLink dl)
            {
                dl.PutLong(VectorLength);
            }

            protected override void ReadEx(DataLink dl)
            {
                VectorLength = dl.GetLong();
            }

            protected override void WriteXmlEx(XmlWriter xw, ProgParm parent)
            {
                xw.WriteAttributeString("length", VectorLength.ToString(System.Globalization.NumberFormatInfo.InvariantInfo));
            }

            /// <summary>
            /// A missing or empty length raises XmlException. The value is parsed with XmlConvert
            /// and goes through the VectorLength setter, so subclass limits apply.
            /// </summary>
            protected override void ReadXmlEx(XmlReader xr)
            {
                var sLen =  xr["length"];
                if (sLen == null || sLen.Length < 1) 
                    throw new XmlException(
                        String.Format(MiscMessages.Culture, MiscMessages.ParmTypeRep_AttrMissingFmt, "length"));
                VectorLength = XmlConvert.ToInt32(sLen);
            }
        }

        /// <summary>
        /// Character type whose VectorLength counts characters. Its byte length depends on whether
        /// the link moves two bytes or one per character.
        /// </summary>
        class Ucs2TransportCharType : VecType
        {
            int m_bytesPerChar;
            public Ucs2TransportCharType(DataTypes dt, int cChars) : base(dt, cChars * 2) { m_bytesPerChar = 2; }

            /// <summary>
            /// For example, 10 characters at two bytes each give m_cBytes 20. The character count
            /// stays 10 when the width changes.
            /// </summary>
            public override int VectorLength { get { return m_cBytes / m_bytesPerChar; } set { base.VectorLength = value * m_bytesPerChar; } }
            public override IDataLinkProps DataLink
            {
                set
                {
                    // UCS-2 needs both a peer at or above MinUcs2PeerVersion and a Ucs2Translator.
                    // Each branch runs only on a real change, so repeated assignments never halve
                    // or double twice.
                    bool isUcs2 = (int)value.PeerVersion >= MinUcs2PeerVersion && value.Translator is Ucs2Translator;
                    if (!isUcs2  && m_bytesPerChar == 2)
                    {
                        m_cBytes /= 2;     //  # of chars = # bytes  
                        m_bytesPerChar = 1;// due to choice of Ucs2Translator
                    }
                    else if (isUcs2 && m_bytesPerChar == 1)
                    {
                        m_cBytes *= 2;     //  # of chars = # bytes /2 
                        m_bytesPerChar = 2;
                    }
                }
            }
        }

        /// <summary>
        /// Double-byte character type. VectorLength is a count of characters, each taking two
        /// bytes.
        /// </summary>
        class DbcsType : VecType
        {
            DbcsFormat m_fmt;
            public DbcsType(int vectorLength, DbcsFormat fmt) 
                : base(DataTypes.DBCS, vectorLength) 
            { 
                m_fmt = fmt;
            }


            /// <summary>
            /// For example, VectorLength 5 gives 10 bytes per element.
            /// </summary>
            public override int IntegralByteLength { get { return VectorLength * 2; } }
            public override DbcsFormat DbcsFormat { get { return m_fmt; } set { m_fmt = value; } }

            /// <summary>
            /// The format byte follows the length, and ReadEx reads the two in the same order.
            /// </summary>
            protected override void WriteEx(DataLink dl)
            {
                base.WriteEx(dl);
                dl.PutByte((int)m_fmt);
            }

            protected override void ReadEx(DataLink dl)
            {
                base.ReadEx(dl);
                m_fmt = (DbcsFormat)dl.GetByte();
            }

            protected override void WriteXmlEx(XmlWriter xw, ProgParm parent)
            {
                base.WriteXmlEx(xw, parent);
                xw.WriteAttributeString("dbcs", DbcsFieldElement.GetFormatString(DbcsFormat));
            }

            /// <summary>
            /// Reads "length" through the base first, then requires a "dbcs" attribute matched to
            /// DbcsFormat ignoring case.
            /// </summary>
            protected override void ReadXmlEx(XmlReader xr)
            {
                base.ReadXmlEx(xr);
                var sDbcs = xr["dbcs"];
                if (sDbcs == null || sDbcs.Length < 1)
                    throw new XmlException(String.Format(MiscMessages.Culture, MiscMessages.ParmTypeRep_AttrMissingFmt, "dbcs"));
                DbcsFormat = (DbcsFormat)Enum.Parse(typeof(DbcsFormat), sDbcs, true);
            }
        }

        #endregion

        #region Decimal types

        /// <summary>
        /// Numeric type described by precision and scale. In the stream these are written as two
        /// shorts.
        /// </summary>
        private abstract class DecimalType : ParmTypeRep
        {
            protected int m_prec;
            protected int m_scale;
            public DecimalType(DataTypes dt, int prec, int scale) : base(dt)
            {
                m_prec = prec;
                m_scale = scale;
            }

            /// <summary>
            /// Setting precision re-applies the current scale so that scale never exceeds the new
            /// precision.
            /// </summary>
            public override int Precision { get { return m_prec; } set { m_prec = value; Scale = m_scale; } }
            /// <summary>
            /// For example, with precision 5, a scale of 7 is stored as 5. The constructor assigns
            /// the fields directly and does not clamp.
            /// </summary>
            public override int Scale { get { return m_scale; } set { m_scale = Math.Min(m_prec, value); } }

            protected override void WriteEx(DataLink dl)
            {
                dl.PutShort(m_prec);
                dl.PutShort(m_scale);
            }

            protected override void ReadEx(DataLink dl)
            {
                m_prec = dl.GetShort();
                m_scale = dl.GetShort();
            }

            protected override void WriteXmlEx(XmlWriter xw, ProgParm parent)
            {
                xw.WriteAttributeString("precision", Precision.ToString(System.Globalization.NumberFormatInfo.InvariantInfo));
                xw.WriteAttributeString("scale", Scale.ToString(System.Globalization.NumberFormatInfo.InvariantInfo));
            }

            /// <summary>
            /// Precision is required and set before scale, so the scale clamp uses the new
            /// precision. A missing scale means 0.
            /// </summary>
            protected override void ReadXmlEx(XmlReader xr)
            {
                var prec = xr["precision"];
                if(prec == null || prec.Length < 1)
                    throw new XmlException(String.Format(MiscMessages.Culture, MiscMessages.ParmTypeRep_AttrMissingFmt, "precision"));
                Precision = XmlConvert.ToInt32(prec);
                var scale = xr["scale"];
                Scale = scale != null && scale.Length > 0 ? XmlConvert.ToInt32(scale) : 0;
            }
        }

        private class PackedType : DecimalType
        {
            public PackedType(int prec, int scale) : base(DataTypes.Packed, prec, scale) { }
            /// <summary>
            /// For example, precision 7 gives 7 / 2 + 1 = 4 bytes, and precision 6 also gives 4.
            /// Zero or a negative precision gives 0.
            /// </summary>
            public override int IntegralByteLength { get { return m_prec <= 0 ? 0 : (m_prec / 2) + 1; } }
        }

        private class ZonedType : DecimalType
        {
            private int m_byteLen;
            /// <summary>
            /// Starts at the UCS-2 length. For example, precision 5 gives 9 bytes until a DataLink
            /// assignment sets the length again.
            /// </summary>
            public ZonedType(int prec, int scale) : base(DataTypes.Zoned, prec, scale) { m_byteLen = ((prec - 1) * 2) + 1; }
            public override int IntegralByteLength { get { return m_byteLen; } }
            public override IDataLinkProps DataLink
            {
                set
                {
                    // Without a UCS-2 translator on a peer at or above MinUcs2PeerVersion, zoned
                    // data takes one byte per digit. Otherwise it takes the UCS-2 length, worked
                    // out again here because a precision read from XML comes after the constructor.
                    m_byteLen = (int)value.PeerVersion < MinUcs2PeerVersion || !(value.Translator is Ucs2Translator)
                        ? m_prec : ((m_prec - 1) * 2) + 1;
                }
            }
        }

        /// <summary>
        /// Binary integer with a scale. Its size class follows the same precision limits that
        /// NewTranslator uses to pick Bin2, Bin4 or Bin8.
        /// </summary>
        private class BinType : DecimalType
        {
            public BinType(int prec, int scale) : base(DataTypes.Binary, prec, scale) { }
            public override int IntegralByteLength { 
                // For example, precision 4 gives 2 bytes, 9 gives 4, and 10 or more gives 8.
                get { return m_prec < 5 ? 2 : m_prec < 10 ? 4 : 8; } }
            /// <summary>
            /// These setters replace DecimalType's. Precision and scale are each capped at 18, and
            /// scale is not re-clamped to precision.
            /// </summary>
            public override int Precision { set { m_prec = Math.Min(value, 18); } }
            public override int Scale { set { m_scale = Math.Min(value, 18); } }
        }

        #endregion

        /// <summary>
        /// Float length accepts 4 or 8 bytes. Precision maps to length: 9 digits or fewer means 4
        /// bytes, more means 8.
        /// </summary>
        private class FloatType : VecType
        {
            public FloatType(int vecLength) : base(DataTypes.Float, vecLength) { }
            /// <summary>
            /// Any other value raises ArgumentException. The constructor stores its length directly
            /// and does not go through this check.
            /// </summary>
            public override int VectorLength
            {
                set
                {
                    switch (value)
                    {
                        case 4:
                        case 8:
                            m_cBytes = value;
                            break;
                        default: 
                            throw new ArgumentException(MiscMessages.ParmTypeRep_InvFloatSize); 
                    }
                }
            }
            public override int Precision { get { return m_cBytes <= 4 ? 9 : 17; } set { VectorLength = value <= 9 ? 4 : 8; } }
            /// <summary>
            /// Uses the same two-short layout as the decimal types: the precision, then a zero in
            /// the scale slot.
            /// </summary>
            protected override void WriteEx(DataLink dl)
            {
                dl.PutShort(Precision);
                dl.PutShort(0);     
            }

            protected override void ReadEx(DataLink dl)
            {
                // Setting precision picks the 4- or 8-byte length. The second short is read and
                // discarded.
                Precision = dl.GetShort();
                dl.GetShort();
            }
        }

        /// <summary>
        /// Integer length accepts 2 or 4 bytes, and other values raise ArgumentException. Precision
        /// 9 or less maps to 2 bytes, more to 4.
        /// </summary>
        private class IntType : VecType
        {
            public IntType(int vectorLength) : base(DataTypes.Integer, vectorLength) { }
            public override int VectorLength
            {
                set
                {
                    switch (value)
                    {
                        case 2:
                        case 4: 
                            m_cBytes = value; 
                            break;
                        default: 
                            throw new ArgumentException(MiscMessages.ParmTypeRep_InvIntSize); 
                    }
                }
            }
            public override int Precision { get { return m_cBytes <= 2 ? 9 : 17;} set { VectorLength = value <= 9 ? 2 : 4; } }
        }

        #region Date/Time types

        /// <summary>
        /// Date, time and timestamp types. Their length is a character count from the constructor
        /// and follows the UCS-2 width through the inherited DataLink setter.
        /// </summary>
        private abstract class DateTimeType : Ucs2TransportCharType
        {
            protected DateTimeFormat m_fmt;
            public DateTimeType(DataTypes timeType, int cChars) : base(timeType, cChars) { }
            public override DateTimeFormat DateTimeFormat { get { return m_fmt; } set { m_fmt = value; } }

            /// <summary>
            /// Writes only the format byte, replacing the length that VecType writes. The format
            /// setter stores the format and leaves the length as the constructor computed it.
            /// </summary>
            protected override void WriteEx(DataLink dl)
            {
                dl.PutByte((int)DateTimeFormat);
            }

            protected override void ReadEx(DataLink dl)
            {
                DateTimeFormat = (DateTimeFormat)dl.GetByte();
            }

            protected override void WriteXmlEx(XmlWriter xw, ProgParm parent)
            {
                xw.WriteAttributeString("date", DateTimeTimestampElement.GetFormatString(DateTimeFormat));
            }

            /// <summary>
            /// Only a missing "date" attribute is rejected here. Any other value is handed to
            /// GetFormatEnum.
            /// </summary>
            protected override void ReadXmlEx(XmlReader xr)
            {
                var sDate = xr["date"];
                if (sDate == null)
                    throw new XmlException(
                        String.Format(MiscMessages.Culture, MiscMessages.ParmTypeRep_AttrMissingFmt, "date"));
                DateTimeFormat = DateTimeTimestampElement.GetFormatEnum(sDate);       
            }
        }

        private class DateType : DateTimeType
        {
            /// <summary>
            /// The format goes through the overridden setter, so HMS is rejected when the object is
            /// built.
            /// </summary>
            public DateType(DateTimeFormat dt) :base(DataTypes.Date, DateField.GetByteLength(dt)) { DateTimeFormat = dt; }
            public override DateTimeFormat DateTimeFormat 
            { 
                set
                {
                    if (value == DateTimeFormat.HMS)
                        throw new ArgumentException(MiscMessages.ParmTypeRep_DtfHmsNotSupported);
                    m_fmt = value;
                }
            }
        }

        private class TimeType : DateTimeType
        {
            public TimeType(DateTimeFormat dt) : base(DataTypes.Time, TimeField.GetByteLength(dt)) { DateTimeFormat = dt; }
        }

        private class TimestampType : DateTimeType
        {
            /// <summary>
            /// Timestamps accept only the ISO format, both at construction and later.
            /// </summary>
            public TimestampType(DateTimeFormat dt) : base(DataTypes.Timestamp, TimestampField.GetByteLength()) { DateTimeFormat = dt; }
            public override DateTimeFormat DateTimeFormat 
            { 
                set
                {
                    if (value != DateTimeFormat.ISO)
                        throw new ArgumentException(MiscMessages.ParmTypeRep_DtfIsoNotSupported);
                    m_fmt = value;
                }
            }
        }

        #endregion

        /// <summary>
        /// Structure of named members laid out one after another. Offsets and total size are
        /// computed only when a DataLink is assigned, so that must happen before ZeroValue,
        /// ToObject or FromObject.
        /// </summary>
        private class StructType : ParmTypeRep
        {
            /// <summary>
            /// Members in layout order. This list drives offsets, serialization and GetMembers.
            /// </summary>
            private readonly ArrayList m_mbrs;
            /// <summary>
            /// Member lookup by name. AppendMember fills it and rejects duplicate names.
            /// </summary>
            private readonly Hashtable m_namedMbrs;
            private readonly Hashtable m_mbrOffs; // Member offsets
            int m_byteLen;

            public StructType(ParmTypeRep[] mbrs) : base(DataTypes.Structured)
            {
                m_byteLen = 0;
                m_mbrs = new ArrayList(mbrs.Length);
                m_namedMbrs = new Hashtable(mbrs.Length);
                m_mbrOffs = new Hashtable(mbrs.Length);
                foreach (var mbr in mbrs) AppendMember(mbr);
            }

            /// <summary>
            /// Passes the link to each member first, so its size reflects the link, then records
            /// its offset. For example, a 4-byte integer followed by 3 UCS-2 characters gives
            /// offsets 0 and 4 and a total of 10.
            /// </summary>
            public override IDataLinkProps DataLink
            {
                set
                {
                    m_byteLen = 0;
                    foreach (var mbr in GetMembers())
                    {
                        mbr.DataLink = value;
                        m_mbrOffs[mbr.name] = m_byteLen;
                        // m_byteLen is reset before this loop, so each further assignment
                        // recomputes the total and the offsets from the start.
                        m_byteLen += mbr.DataByteLength;
                    }
                }
            }

            public override int IntegralByteLength { get { return m_byteLen; } }

            /// <summary>
            /// Zeroes each member at its own offset for every element, then advances by the struct
            /// size. Each member repeats over its own element count.
            /// </summary>
            public override void ZeroValue(byte[] data, int offset, IDataLinkProps dl)
            {
                var sz = IntegralByteLength;
                for (int i = 0; i < cElements; ++i)
                {
                    foreach (ParmTypeRep mbr in m_mbrs)
                        mbr.ZeroValue(data, offset + (int)m_mbrOffs[mbr.name], dl);
                    offset += sz;
                }
            }

            /// <summary>
            /// Resolves the current name to a member and adds its offset. For an array struct it
            /// also adds index × struct size and consumes that index. For example, member offset 4,
            /// index 2 and size 10 give +24. An unknown name raises ArgumentException.
            /// </summary>
            ParmTypeRep GetMember(ref int oBuffer, ref SubParmName subParm)
            {
                var mbr = (ParmTypeRep)m_namedMbrs[subParm.CurrentName];
                if (mbr == null)
                    throw new ArgumentException("no member " + subParm.CurrentName);
                subParm = subParm.ConsumeName();
                oBuffer += (int)m_mbrOffs[mbr.name];
                if (isArray)
                {
                    oBuffer += subParm.CurrentIndex * IntegralByteLength;
                    subParm = subParm.ConsumeIndex();
                }
                return mbr;
            }

            public override object ToObject(byte[] buffer, int oBuffer, IDataLinkProps dl, Type objType, SubParmName subParm)
            {
                return GetMember(ref oBuffer, ref subParm).ToObject(buffer, oBuffer, dl, objType, subParm);
            }

            public override void FromObject(byte[] buffer, int oBuffer, IDataLinkProps dl, object obj, SubParmName subParm)
            {
                GetMember(ref oBuffer, ref subParm).FromObject(buffer, oBuffer, dl, obj, subParm);
            }

            /// <summary>
            /// Copies the list into a new array, so changing the returned array does not change the
            /// members.
            /// </summary>
            public override ParmTypeRep[] GetMembers() 
            {
                return (ParmTypeRep[])m_mbrs.ToArray(typeof(ParmTypeRep)); 
            }

            /// <summary>
            /// Appending neither changes the offsets nor the size; the next DataLink assignment
            /// recomputes them.
            /// </summary>
            public override void AppendMember(ParmTypeRep ptr) 
            {
                // Rejects a member that is this struct or contains it at any depth, which would
                // otherwise make the layout recursive.
                if (thisIsAMemberOf(ptr))
                    throw new ArgumentException(MiscMessages.ParmTypeRep_ParmCircularity);
                if (m_namedMbrs.ContainsKey(ptr.name))
                    throw new ArgumentException(String.Format(MiscMessages.Culture, MiscMessages.ParmTypeRep_ParmDupNameFmt, ptr.name));
                m_namedMbrs[ptr.name] = ptr;
                m_mbrs.Add(ptr);
            }

            public override void RemoveAllMembers() 
            {
                m_mbrs.Clear();
                m_namedMbrs.Clear();
            }

            /// <summary>
            /// Descends only into Structured reps. Any other type cannot contain this struct and
            /// returns false.
            /// </summary>
            private bool thisIsAMemberOf(ParmTypeRep other)
            {
                if (other.adgType == DataTypes.Structured)
                {
                    if (other == this) return true;
                    foreach (ParmTypeRep mbr in other.GetMembers())
                        if (thisIsAMemberOf(mbr))
                            return true;
                }
                return false;
            }

            /// <summary>
            /// Each member writes its full definition, type byte included, so ReadEx can rebuild it
            /// through New.
            /// </summary>
            protected override void WriteEx(DataLink dl)
            {
                dl.PutLong(m_mbrs.Count);
                for (int i = 0; i < m_mbrs.Count; ++i) (m_mbrs[i] as ParmTypeRep).Write(dl);
            }

            /// <summary>
            /// Members read here get an empty name and go straight into the list, without
            /// AppendMember or the name table.
            /// </summary>
            protected override void ReadEx(DataLink dl)
            {
                m_mbrs.Clear();
                int n = dl.GetLong();
                for (int i = 0; i < n; ++i)
                {
                    var ptr = New("", dl);
                    m_mbrs.Add(ptr);
                }
            }


            /// <summary>
            /// Replaces the base "data" element with "struct". It writes no type attribute, and the
            /// members follow as child elements.
            /// </summary>
            public override void WriteXml(XmlWriter xw, ProgParm parent)
            {
                xw.WriteStartElement("struct");
                if (name.Length > 0)
                    xw.WriteAttributeString("name", name);
                if (isArray)
                    xw.WriteAttributeString("count", cElements.ToString(System.Globalization.NumberFormatInfo.InvariantInfo));
                if (parent != null)
                    xw.WriteAttributeString("usage", GetDataDirectionAsString(parent.Direction));
                // Members are written with a null parent, so they carry no "usage" attribute.
                for (int i = 0; i < m_mbrs.Count; ++i)
                    (m_mbrs[i] as ParmTypeRep).WriteXml(xw, null);
                xw.WriteEndElement();
            }

            protected override void WriteXmlEx(XmlWriter xw, ProgParm parent)
            {
            }

            /// <summary>
            /// Reads members until the next content is not a start element, and leaves the reader
            /// on that node. Each member is added through AppendMember, so the circularity and
            /// duplicate-name checks apply.
            /// </summary>
            protected override void ReadXmlEx(XmlReader xr)
            {
                while(true)
                {
                    // On the first pass this consumes the struct's own start element; on later
                    // passes it consumes the member element just parsed.
                    xr.ReadStartElement(); // read past appropriate start element
                    if (!xr.IsStartElement()) break;
                    var ptr = New(xr, null);
                    AppendMember(ptr);
                }
            }
        }

        /// <summary>
        /// Single-byte type. Any length other than 1 raises ArgumentException.
        /// </summary>
        private class ByteType : VecType
        {
            public ByteType() : base(DataTypes.Byte, 1) { }
            public override int VectorLength
            {
                set
                {
                    if (value != 1) 
                        throw new ArgumentException(MiscMessages.ParmTypeRep_InvByteSize);
                    m_cBytes = value;
                }
            }
        }
    }

    /// <summary>
    /// Read-only path into a parameter: names separated by '.' and a separate array of indices.
    /// Each Consume call returns a new cursor over the same arrays and leaves the original
    /// unchanged.
    /// </summary>
    sealed class SubParmName
    {
        private static readonly char[] s_delims = ".".ToCharArray();

        readonly string[] m_subparms;
        /// <summary>
        /// Position of the current name. Reading CurrentName past the last name throws an
        /// index-out-of-range exception.
        /// </summary>
        readonly int m_oSubparms;
        readonly int[] m_indices;
        /// <summary>
        /// Position of the current index, advanced by ConsumeIndex separately from the name
        /// position.
        /// </summary>
        readonly int m_oIndices;


        private SubParmName(string[] subparms, int oSubparms, int[] indices, int oIndices)
        {
            m_subparms = subparms;
            m_oSubparms = oSubparms;
            m_indices = indices; 
            m_oIndices = oIndices;
        }

        public SubParmName(string subparms, int[] indices)
            : this(subparms.Split(s_delims), 0, indices, 0)
        {
        }

        public string CurrentName { get { return m_subparms[m_oSubparms]; } }
        public int CurrentIndex { get { return m_indices[m_oIndices]; } }

        public SubParmName ConsumeIndex() { return new SubParmName(m_subparms, m_oSubparms, m_indices, m_oIndices + 1); }

        public SubParmName ConsumeName() { return new SubParmName(m_subparms, m_oSubparms + 1, m_indices, m_oIndices); }
    }

    /// <summary>
    /// Public handle that builds its rep, translator included, from a name, an element count and a
    /// FieldType.
    /// </summary>
    public sealed class ProgParmType
    {
        internal ParmTypeRep m_ptr;
        public ProgParmType(string name, int cElems, FieldType type) { m_ptr = ParmTypeRep.New(name, cElems, type); }
    }
}
