/*
 * Locates a field inside a record byte buffer and converts it to and from CLR objects and XML
 * text. AdgFieldLocator holds the data, status and varlen offsets, with -1 marking an offset the
 * field lacks. AdgField reads and writes the null status and variable length through the link's
 * ByteOrderer. NewDataLinkFieldConverter picks the concrete field class from a field's attributes.
 * BooleanField changes its byte layout with the peer's version; ByteField keeps one raw byte.
 */
using System;
using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.DataLink {
    // *****************************************
    //
    internal class AdgFieldLocator {
        // **********************************************
        //
        public AdgFieldLocator(int oData, int oStatus, int oVarlen) {
            // Offsets index into the record byte buffer that is passed to each AdgField method.
            DataOffset = oData;
            StatusOffset = oStatus;
            VarlenOffset = oVarlen;
        }

        // *********************************************************
        //
        public AdgFieldLocator(int oData, int oStatus) : this(oData, oStatus, -1) { }

        // *********************************************************
        //
        public AdgFieldLocator(int oData) : this(oData, -1, -1) { }

        // *********************************************************
        //
        public virtual int DataOffset { get; protected set; }
        /// <summary>
        /// Status and varlen offsets are fixed once built; only DataOffset can change, and only
        /// from a derived class.
        /// </summary>
        public virtual int StatusOffset { get; }
        public virtual int VarlenOffset { get; }
    }

    // *****************************************
    //
    abstract class AdgField {
        // *********************************************************
        //
        protected AdgField(AdgFieldLocator loc) { Locator = loc; }
        protected AdgFieldLocator Locator { get; set; }

        // *********************************************************
        //
        public bool IsNullCapable() { return Locator.StatusOffset > -1; }
        /// <summary>
        /// A field is null-capable, or variable-length, exactly when the matching offset is zero or
        /// more.
        /// </summary>
        public bool IsVarlen() { return Locator.VarlenOffset > -1; }


        // *********************************************************
        //
        internal  bool IsNull(byte[] aBytes, IDataLinkProps dl) {
            // The status is read as a long and only its low two bits are compared with dgFV_Null.
            // A field that cannot hold null always reads as not null.
            return IsNullCapable() && (dl.ByteOrderer.GetLong(aBytes, Locator.StatusOffset) & 0x3) == (int) dgFieldStatus.dgFV_Null;
        }

        // *********************************************************
        //
        internal  void SetNull(bool status, byte[] aBytes, IDataLinkProps dl) {
            // Fields with no status offset ignore SetNull.
            if (!IsNullCapable()) return;
            
            var nullStatus = status ? dgFieldStatus.dgFV_Null : dgFieldStatus.dgFV_Valid;
            // The whole long is overwritten with the Null or Valid code, not just its low two
            // bits.
            dl.ByteOrderer.PutLong((int)nullStatus, aBytes, Locator.StatusOffset);
        }

        // *********************************************************
        //
        internal virtual int GetVarlen(byte[] aBytes, IDataLinkProps dl) {return dl.ByteOrderer.GetLong(aBytes, Locator.VarlenOffset);}

        // *********************************************************
        //
        internal void SetVarlen(byte[] aBytes, int len, IDataLinkProps dl) { dl.ByteOrderer.PutLong(len, aBytes, Locator.VarlenOffset); }

        // *********************************************************
        //
        protected abstract object ZeroValue { get; }
        
        // *********************************************************
        //
        protected abstract IFormatProvider FormatProvider { get; }

        // *********************************************************
        //
        public object GetZeroValue(Type t) { return Convert.ChangeType(ZeroValue, t, FormatProvider); }

        // *********************************************************
        //
        public abstract Type NaturalCLRType { get; }


        // *********************************************************
        //
        internal abstract string ToXmlString(byte[] aBytes, IDataLinkProps dl);
        /// <summary>
        /// Each concrete field converts between the bytes at its offsets and XML strings or CLR
        /// objects. Its byte length may depend on the link's properties.
        /// </summary>
        internal abstract void FromXmlString(string val, byte[] aBytes, IDataLinkProps dl);
        internal abstract object ToObject(byte[] aBytes, IDataLinkProps dl, Type type);
        internal abstract void FromObject(byte[] aBytes, object val, IDataLinkProps dl);
        internal abstract int GetByteLength(IDataLinkProps dl);
        #region static (NewDataLinkFieldConverter)

        // *********************************************************
        //
        internal static AdgField NewDataLinkFieldConverter(FieldAttr fieldAttr, PrintFieldAttr printAttr) {
            // Returns null when fieldAttr is null or when the data type is not one of those listed
            // below.
            AdgField dlfConverter = null;
            if (fieldAttr != null) {
                // Status and varlen offsets are kept only when the NULLS or VARLEN usage flag is
                // set; otherwise -1 marks them absent.
                int oStatus = fieldAttr.fieldUsage[(int) FieldUsages.NULLS] ? fieldAttr.statusOffset : -1;
                int oVarlen = fieldAttr.fieldUsage[(int) FieldUsages.VARLEN] ? fieldAttr.varlenOffset : -1;
                // Print fields are converted with printAttr's type, so printAttr must be present
                // for them; all other fields use their own type.
                var fType = fieldAttr.fieldType.DataType == DataTypes.Print ? printAttr.FieldType : fieldAttr.fieldType;
                switch (fType.DataType) {
                    // Only Unicode, DBCS, Char and Hex fields receive the varlen offset. Unicode
                    // and Hex pass fieldLength, while DBCS and Char pass dbLength.
                    case DataTypes.Unicode: dlfConverter = new UnicodeField(fieldAttr.fieldLength, fieldAttr.valOffset, oStatus, oVarlen); break;
                    case DataTypes.DBCS:    dlfConverter = new DbcsField(fieldAttr.fieldType.Dbcs, fieldAttr.dbLength, fieldAttr.valOffset, oStatus, oVarlen); break;
                    case DataTypes.Char:    dlfConverter = new CharField(fieldAttr.dbLength, fieldAttr.valOffset, oStatus, oVarlen); break;
                    case DataTypes.Packed:  dlfConverter = new PackedField(fType.Precision, fType.Scale, fieldAttr.valOffset, oStatus); break;
                    case DataTypes.Zoned:   dlfConverter = new ZonedField(fType.Precision, fType.Scale, fieldAttr.valOffset, oStatus); break;
                    // The Binary class follows precision: below 5 gives Bin2Field, 5 to 9 gives
                    // Bin4Field, and 10 or more gives Bin8Field. A precision of 7 picks Bin4Field.
                    case DataTypes.Binary:  dlfConverter = fType.Precision < 5 ? (AdgField) new Bin2Field(fType.Scale, fieldAttr.valOffset, oStatus)
                                                : fType.Precision < 10 ? (AdgField) new Bin4Field(fType.Scale, fieldAttr.valOffset, oStatus)
                                                : new Bin8Field(fType.Scale, fieldAttr.valOffset, oStatus); break;
                    // Float and Integer choose by the byte length of fieldAttr's own type rather
                    // than fType: under 8 bytes gives FloatField, and under 4 gives ShortField.
                    case DataTypes.Float:   dlfConverter = fieldAttr.fieldType.ByteLength < 8 ? (AdgField) new FloatField(fieldAttr.valOffset, oStatus)
                        : new DoubleField(fieldAttr.valOffset, oStatus); break;
                    case DataTypes.Integer: dlfConverter = fieldAttr.fieldType.ByteLength < 4 ? (AdgField) new ShortField(fieldAttr.valOffset, oStatus)
                        : new IntField(fieldAttr.valOffset, oStatus); break;
                    // This tests the date format on fType and passes fType's format, so Print
                    // fields use the print attributes' format.
                    case DataTypes.Date:    dlfConverter = fType.DateTime != DateTimeFormat.JUL ? (AdgField) new DateField(fieldAttr.valOffset, fType.DateTime, oStatus)
                                                : new JulianDateField(fieldAttr.valOffset, oStatus); break;
                    // Time fields take fType's date-time format; Timestamp fields take no format.
                    case DataTypes.Time:    dlfConverter = new TimeField(fieldAttr.valOffset, fType.DateTime, oStatus); break;
                    case DataTypes.Timestamp: dlfConverter = new TimestampField(fieldAttr.valOffset, oStatus); break;
                    case DataTypes.Hex:     dlfConverter = new HexField(fieldAttr.fieldLength, fieldAttr.valOffset, oStatus, oVarlen); break;
                    case DataTypes.Boolean: dlfConverter = new BooleanField(fieldAttr.valOffset, oStatus); break;
                }
            }
            return dlfConverter;
        }
        #endregion
    }

    // *****************************************
    //
    class BooleanField : AdgField {
        /// <summary>
        /// The offset constructors build a locator with no varlen offset, and with no status offset
        /// when only oVal is given.
        /// </summary>
        public BooleanField(AdgFieldLocator loc) : base(loc) { }
        public BooleanField(int oVal, int oStat) : this(new AdgFieldLocator(oVal, oStat)){ }
        public BooleanField(int oVal) : this(oVal, -1) { }

        internal override int GetByteLength(IDataLinkProps dl)
        {
            // Reports two bytes whatever the peer's version.
            return 2;
        }
        // *********************************************************
        //
        public override Type NaturalCLRType { get { return typeof(bool); } }
        protected override object ZeroValue { get { return false; } }
        /// <summary>
        /// Conversions use the invariant culture's number format.
        /// </summary>
        protected override IFormatProvider FormatProvider { get { return System.Globalization.CultureInfo.InvariantCulture.NumberFormat; } }

        // *********************************************************
        //
        internal override string ToXmlString(byte[] aBytes, IDataLinkProps dl) { return System.Xml.XmlConvert.ToString(ToBoolean(aBytes, dl)); }
        /// <summary>
        /// XML text goes through XmlConvert, so only its boolean forms such as true, false, 1 and 0
        /// are accepted.
        /// </summary>
        internal override void FromXmlString(string val, byte[] aBytes, IDataLinkProps dl) { FromBoolean(aBytes, System.Xml.XmlConvert.ToBoolean(val), dl); }
        internal override object ToObject(byte[] aBytes, IDataLinkProps dl, Type type) {return Convert.ChangeType(ToBoolean(aBytes, dl), type, FormatProvider); }
        internal override void FromObject(byte[] aBytes, object val, IDataLinkProps dl) {
            // Any value Convert.ChangeType can turn into bool is accepted; anything else throws.
            var b = (bool) Convert.ChangeType(val, typeof (bool), FormatProvider);
            FromBoolean(aBytes, b, dl);
        }

        // *********************************************************
        //
        private static readonly char[] s_aTestChar = new char[1]  {'A'};


        // *********************************************************
        //
        internal bool ToBoolean(byte[] aBytes, IDataLinkProps dl) {
            // Peers from 0x06000000 up to but not including 0x060B0000 spread the value over twice
            // the encoded size of one 'A'. One byte per char gives 2 bytes and two bytes per char
            // gives 4, and any nonzero byte in that span means true.
            if ((int)dl.PeerVersion < 0x060B0000 && (int)dl.PeerVersion >= 0x06000000) { //Peer is an earlier version and uses 2 bytes per boolean val.
                int cBytes = dl.Translator.Encoder.GetByteCount(s_aTestChar, 0, 1, true);
                for (int o = Locator.DataOffset; o < Locator.DataOffset + cBytes * 2; o++) {
                    if (aBytes[o] != 0) return true;
                }

                return false;
            }
            
            // Other peers hold a two-byte short in the link's byte order, and any nonzero short
            // reads as true.
            return dl.ByteOrderer.GetShort(aBytes, Locator.DataOffset) != 0;
        }
        internal void FromBoolean(byte[] aBytes, bool b, IDataLinkProps dl) {
            if ((int)dl.PeerVersion < 0x060B0000 && (int)dl.PeerVersion >= 0x06000000) { //Peer is an earlier version and uses 2 bytes per boolean val.
                int cBytes = dl.Translator.Encoder.GetByteCount(s_aTestChar, 0, 1, true);
                // For those peers every byte in the span is set to 255 for true or 0 for false.
                byte bval = (byte)(b ? 255 : 0);
                for (int o = Locator.DataOffset; o < Locator.DataOffset + cBytes * 2; o++) aBytes[o] = bval;
                return;
            }

            // ~0 is -1, so true is written with all bits set, which ToBoolean reads back as
            // nonzero.
            dl.ByteOrderer.PutShort(b ? ~0 : 0, aBytes, Locator.DataOffset);
        }
    }

    // *********************************************************
    //
    class ByteField : AdgField {
        /// <summary>
        /// Same constructor pattern as BooleanField; varlen is never set.
        /// </summary>
        public ByteField(AdgFieldLocator loc) : base(loc) { }
        public ByteField(int oVal, int oStat) : this(new AdgFieldLocator(oVal,oStat)) { }
        public ByteField(int oVal) : this(oVal, -1) { }

        internal override int GetByteLength(IDataLinkProps dl)
        {
            // Always one byte.
            return 1;
        }
        // *********************************************************
        //
        public override Type NaturalCLRType { get { return typeof(byte); } }
        protected override object ZeroValue { get { return (byte) 0; } }
        /// <summary>
        /// Unlike BooleanField, conversions here use the current culture's number format.
        /// </summary>
        protected override IFormatProvider FormatProvider { get { return System.Globalization.CultureInfo.CurrentCulture.NumberFormat; } }

        // *********************************************************
        //
        internal override string ToXmlString(byte[] aBytes, IDataLinkProps dl) { return System.Xml.XmlConvert.ToString(aBytes[Locator.DataOffset]); }
        /// <summary>
        /// The byte sits directly at DataOffset, so no byte orderer is involved; XmlConvert.ToByte
        /// throws on text outside 0 to 255.
        /// </summary>
        internal override void FromXmlString(string val, byte[] aBytes, IDataLinkProps dl) { aBytes[Locator.DataOffset] = System.Xml.XmlConvert.ToByte(val); }
        internal override object ToObject(byte[] aBytes, IDataLinkProps dl, Type type) { return Convert.ChangeType(aBytes[Locator.DataOffset], type, FormatProvider); }
        /// <summary>
        /// Values outside 0 to 255 make Convert.ChangeType throw OverflowException; 300 is one such
        /// value.
        /// </summary>
        internal override void FromObject(byte[] aBytes, object val, IDataLinkProps dl) { aBytes[Locator.DataOffset] = (byte)Convert.ChangeType(val, typeof(byte), FormatProvider); }
    }
}
