/*
 * Defines the XML element and attribute names for field-type attributes, all in one namespace, and
 * a cache that maps each DataTypes value to its field element name and back.
 * FormatFieldTypeElement's static GetElementName and GetElementType first look in four
 * dictionaries. On a miss, GetElementNameForType builds a new name object and UpdateTables records
 * it in all four. Lookups by local name fall back to scanning the DataTypes values, and each value
 * the scan reaches is cached on the way. DbcsFieldElement keeps its own pair of Hashtables that
 * translate DbcsFormat values to attribute strings and back.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CYRIVO.DataGate.Common {
    /// <summary>
    /// The FieldTypeAttr xml representation uses common attribute and element names.
    /// </summary>
    internal class FieldTypeAttrNamespace : SchemaElementName {
        /// <summary>
        /// Every element derived from FieldTypeAttrNamespace is built with this URI, so
        /// SchemaElementName.CheckName only accepts XML elements in this namespace.
        /// </summary>
        public const string NSpace = "http://schema.cyrivo.com/DataGate/FieldTypeAttr";

        /// <summary>
        /// Subclasses supply only the local name; the namespace is always NSpace.
        /// </summary>
        protected FieldTypeAttrNamespace(string element)
            : base(element, NSpace) {
        }
    }

    internal class PrintDataElement : FieldTypeAttrNamespace {
        private const string ElemName = "printData";

        public PrintDataElement()
            : base(ElemName) {
            ;
        }
    }

    /// <summary>
    /// Attribute names for the four edges of a rectangle element.
    /// </summary>
    internal class RectangleElement : FieldTypeAttrNamespace {
        public const string ElemName = "rectangle";
        public const string LeftAtt = "left";
        public const string RightAtt = "right";
        public const string TopAtt = "top";
        public const string BotAtt = "bottom";

        public RectangleElement()
            : base(ElemName) {
        }
    }

    /// <summary>
    /// Attribute names read from or written to a classInfo element.
    /// </summary>
    internal class ClassInfoElement : FieldTypeAttrNamespace {
        public const string ElemName = "classInfo";
        public const string ClsidAtt = "clsID";
        public const string LibtAtt = "libType";
        public const string LibnAtt = "libName";
        public const string PropDAtt = "propData";

        public ClassInfoElement()
            : base(ElemName) {
        }
    }

    /// <summary>
    /// Base for the per-type field elements. It pairs an XML local name with a DataTypeName string.
    /// The comment after each attribute constant names the data types that use it.
    /// </summary>
    internal class FormatFieldTypeElement : FieldTypeAttrNamespace, IDataTypeElementName {
        public const string ByteLAtt = "byteLength"; // All fields
        public const string CharLAtt = "charLength"; // char, hex, unicode
        public const string FltPAtt = "floatPrecision"; // float
        public const string IntPAtt = "integerPrecision"; // integer
        public const string PrecAtt = "precision"; // packed, zoned
        public const string SclAtt = "scale"; // packed, zoned
        public const string BiMsbfAtt = "biRepMSBF"; // binary
        public const string BiSgnAtt = "biRepSigned"; // binary
        public const string ZpRepAtt = "zpRep"; // zoned
        /// <summary>
        /// Allowed values of the integerPrecision attribute; the next pair are the values of
        /// floatPrecision.
        /// </summary>
        public const string IntPLong = "long"; // integerPrecision value for .NET long
        public const string IntPShort = "short"; // integerPrecision value for .NET short
        public const string FltPFloat = "float"; // floatPrecision value for .NET float
        public const string FltPDbl = "double"; // floatPrecision value for .NET double
        public const string ZpAttAs400 = "as400";
        public const string ZpAttAscii = "ascii";
        /// <summary>
        /// Same string as ZpAttAscii, so the default zoned representation is the ASCII one.
        /// </summary>
        public const string ZpAttDefault = "ascii"; // zoned decimal representation
        /// <summary>
        /// Only the initial capacity of the four dictionaries below; more entries still fit.
        /// </summary>
        private const int DCapacity = 18; // The number of dataTypes supported - used to bootstrap Dictionary

        /// <summary>
        /// Builds a fresh name object on every call. The argument becomes DataTypeName, and the
        /// local name comes from the subclass's ElemName. For example, DataTypes.Packed yields
        /// DataTypeName "packed" and LocalName "packedField".
        /// </summary>
        private static IDataTypeElementName GetElementNameForType(DataTypes dt) {
            switch (dt) {
                case DataTypes.Char:
                    return new CharFieldElement("char");
                case DataTypes.Packed:
                    return new PackedFieldElement("packed");
                case DataTypes.Zoned:
                    return new ZonedFieldElement("zoned");
                case DataTypes.Binary:
                    return new BinaryFieldElement("binary");
                case DataTypes.Integer:
                    return new IntegerFieldElement("integer");
                case DataTypes.Boolean:
                    return new BooleanFieldElement("boolean");
                case DataTypes.Date:
                    return new DateFieldElement("date");
                case DataTypes.Time:
                    return new TimeFieldElement("time");
                case DataTypes.Timestamp:
                    return new TimestampFieldElement("timestamp");
                case DataTypes.Float:
                    // Float is the one case that passes a constant, so its DataTypeName "float" is
                    // the same string as the floatPrecision value for .NET float.
                    return new FloatFieldElement(FltPFloat);
                case DataTypes.Hex:
                    return new HexFieldElement("hex");
                case DataTypes.DBCS:
                    return new DbcsFieldElement("dbcs");
                case DataTypes.Unicode:
                    return new UnicodeFieldElement("unicode");
                case DataTypes.Print:
                    return new PrintFieldElement("print");
                case DataTypes.DontCare:
                    return new DontCareFieldElement("dontcare");
                case DataTypes.Byte:
                    return new ByteFieldElement("byte");
                // Every DataTypes value not listed above gets an UnknownFieldTypeElement, with
                // DataTypeName "unknown" and local name "unknownField".
                default:
                    return new UnknownFieldTypeElement();
            }
        }

        /// <summary>
        /// s_typeToName is always overwritten, but the other three tables are filled only when the
        /// key is absent, so the first type to produce a given name or local name keeps it. Keys in
        /// s_nameToType use SchemaNamespace equality on the "namespace:local" string, so two
        /// objects built separately for the same type count as one key.
        /// </summary>
        private static IDataTypeElementName UpdateTables(IDataTypeElementName name, DataTypes dt) {
            s_typeToName[dt] = name;
            if (!s_localNameToName.ContainsKey(name.LocalName)) {
                s_localNameToName[name.LocalName] = name;
            }
            if (!s_nameToType.ContainsKey(name)) {
                s_nameToType[name] = dt;
            }
            if (!s_localNameToType.ContainsKey(name.LocalName)) {
                s_localNameToType[name.LocalName] = dt;
            }
            return name;
        }

        /// <summary>
        /// Returns the cached object when there is one; otherwise it builds, caches and returns a
        /// new one, so later calls get the same instance.
        /// </summary>
        public static IDataTypeElementName GetElementName(DataTypes dt) {
            IDataTypeElementName name;
            if (s_typeToName.TryGetValue(dt, out name)) {
                return name;
            }

            return UpdateTables(GetElementNameForType(dt), dt);
        }

        /// <summary>
        /// On a local-name miss, it resolves the type by scanning and then fetches the name for
        /// that type. If no DataTypes value produces the local name, First throws
        /// InvalidOperationException.
        /// </summary>
        public static IDataTypeElementName GetElementName(string localName) {
            IDataTypeElementName name;
            return s_localNameToName.TryGetValue(localName, out name) ? name : GetElementName(GetElementType(localName));
        }

        /// <summary>
        /// The fallback compares with ==, which on this interface type is reference equality. It
        /// therefore matches only the exact object GetElementName returns for a type, and First
        /// throws InvalidOperationException when none matches.
        /// </summary>
        public static DataTypes GetElementType(IDataTypeElementName name) {
            DataTypes dt;
            if (s_nameToType.TryGetValue(name, out dt)) {
                return dt;
            }

            // Determine the expensive way
            return ((DataTypes[]) Enum.GetValues(typeof(DataTypes))).First(dtx => GetElementName(dtx) == name);
        }

        /// <summary>
        /// The scan compares local names ordinally. Every GetElementName call it makes caches that
        /// type, so types passed over by one scan are found in the tables on later calls.
        /// </summary>
        public static DataTypes GetElementType(string localName) {
            DataTypes dt;
            if (s_localNameToType.TryGetValue(localName, out dt)) {
                return dt;
            }

            // Determine the expensive way
            return ((DataTypes[]) Enum.GetValues(typeof(DataTypes))).First(dtx => GetElementName(dtx).LocalName == localName);
        }

        /// <summary>
        /// DataTypes to name object; the only table that UpdateTables overwrites.
        /// </summary>
        private static readonly Dictionary<DataTypes, IDataTypeElementName> s_typeToName = new Dictionary<DataTypes, IDataTypeElementName>(DCapacity);

        /// <summary>
        /// Local name to name object; the first registrant wins.
        /// </summary>
        private static readonly Dictionary<string, IDataTypeElementName> s_localNameToName = new Dictionary<string, IDataTypeElementName>(DCapacity);

        /// <summary>
        /// Name object to DataTypes; keyed by SchemaNamespace equality.
        /// </summary>
        private static readonly Dictionary<IDataTypeElementName, DataTypes> s_nameToType = new Dictionary<IDataTypeElementName, DataTypes>(DCapacity);

        /// <summary>
        /// Local name to DataTypes; the first registrant wins.
        /// </summary>
        private static readonly Dictionary<string, DataTypes> s_localNameToType = new Dictionary<string, DataTypes>(DCapacity);

        /// <summary>
        /// dataType is the short type string; element is the XML local name passed on to the
        /// namespace base.
        /// </summary>
        protected FormatFieldTypeElement(string dataType, string element)
            : base(element) {
            DataTypeName = dataType;
        }

        public string DataTypeName { get; }
    }

    // Base element
    internal class FieldTypeElement : FormatFieldTypeElement {
        public new const string ElemName = "fieldType";

        /// <summary>
        /// The generic fieldType element has an empty DataTypeName.
        /// </summary>
        public FieldTypeElement()
            : base(string.Empty, ElemName) {
        }
    }

    internal class UnknownFieldTypeElement : FormatFieldTypeElement {
        public new const string ElemName = "unknownField";

        public UnknownFieldTypeElement()
            : base("unknown", ElemName) {
        }
    }

    // The floating type nodes
    internal class CharFieldElement : VectorFieldTypeElement {
        public new const string ElemName = "charField";

        public CharFieldElement(string dtName)
            : base(dtName, ElemName) {
        }
    }

    internal class PackedFieldElement : FormatFieldTypeElement {
        public new const string ElemName = "packedField";

        public PackedFieldElement(string dt)
            : base(dt, ElemName) {
        }
    }

    internal class ZonedFieldElement : FormatFieldTypeElement {
        public new const string ElemName = "zonedField";

        public ZonedFieldElement(string dt)
            : base(dt, ElemName) {
            ;
        }
    }

    internal class BinaryFieldElement : FormatFieldTypeElement {
        public new const string ElemName = "binaryField";

        public BinaryFieldElement(string dt)
            : base(dt, ElemName) {
        }
    }

    internal class FloatFieldElement : FormatFieldTypeElement {
        public new const string ElemName = "floatField";

        public FloatFieldElement(string dt)
            : base(dt, ElemName) {
        }
    }

    internal class IntegerFieldElement : FormatFieldTypeElement {
        public new const string ElemName = "integerField";

        public IntegerFieldElement(string dt)
            : base(dt, ElemName) {
        }
    }

    internal class DateFieldElement : DateTimeTimestampElement {
        public new const string ElemName = "dateField";

        public DateFieldElement(string dt)
            : base(dt, ElemName) {
        }
    }

    internal class TimeFieldElement : DateTimeTimestampElement {
        public new const string ElemName = "timeField";

        public TimeFieldElement(string dt)
            : base(dt, ElemName) {
        }
    }

    internal class TimestampFieldElement : DateTimeTimestampElement {
        public new const string ElemName = "timestampField";

        public TimestampFieldElement(string dt)
            : base(dt, ElemName) {
        }
    }

    internal class HexFieldElement : VectorFieldTypeElement {
        public new const string ElemName = "hexField";

        public HexFieldElement(string dt)
            : base(dt, ElemName) {
        }
    }

    internal class PrintFieldElement : FormatFieldTypeElement {
        public new const string ElemName = "printField";

        public PrintFieldElement(string dt)
            : base(dt, ElemName) {
        }
    }

    internal class DbcsFieldElement : FormatFieldTypeElement {
        public new const string ElemName = "dbcsField";
        /// <summary>
        /// Attribute that holds the DBCS format; its value is one of the four strings below, and
        /// "open" is the default.
        /// </summary>
        public const string FmtAtt = "dbcsFormat";
        public const string FmtAttOpen = "open";
        public const string FmtAttEither = "either";
        public const string FmtAttGraphic = "graphic";
        public const string FmtAttOnly = "only";
        public const string FmtAttDefault = FmtAttOpen;

        public DbcsFieldElement(string dt)
            : base(dt, ElemName) {
        }

        /// <summary>
        /// Returns null for a DbcsFormat that is not one of the four mapped values, because the
        /// Hashtable indexer yields null and "as string" keeps it.
        /// </summary>
        public static string GetFormatString(DbcsFormat fmt) {
            return s_dbcsSubToAttVal[fmt] as string;
        }

        /// <summary>
        /// Lookup is case-sensitive. An unmapped string yields null, and unboxing that null to
        /// DbcsFormat throws NullReferenceException. A null argument makes the Hashtable throw
        /// ArgumentNullException.
        /// </summary>
        public static DbcsFormat GetFormatEnum(string fmt) {
            return (DbcsFormat) s_attValToDbcsSub[fmt];
        }

        /// <summary>
        /// This table and the next are inverses of each other; a new format needs an entry in both.
        /// </summary>
        private static readonly System.Collections.Hashtable s_dbcsSubToAttVal = new System.Collections.Hashtable {{DbcsFormat.Open, FmtAttOpen}, {DbcsFormat.Either, FmtAttEither}, {DbcsFormat.Graphic, FmtAttGraphic}, {DbcsFormat.Only, FmtAttOnly}};

        private static readonly System.Collections.Hashtable s_attValToDbcsSub = new System.Collections.Hashtable {{FmtAttOpen, DbcsFormat.Open}, {FmtAttEither, DbcsFormat.Either}, {FmtAttGraphic, DbcsFormat.Graphic}, {FmtAttOnly, DbcsFormat.Only}};
    }

    internal class DontCareFieldElement : FormatFieldTypeElement {
        public new const string ElemName = "dontCareField";

        public DontCareFieldElement(string dt)
            : base(dt, ElemName) {
        }
    }

    internal class BooleanFieldElement : FormatFieldTypeElement {
        public new const string ElemName = "booleanField";

        public BooleanFieldElement(string dt)
            : base(dt, ElemName) {
        }
    }

    internal class ByteFieldElement : FormatFieldTypeElement {
        public new const string ElemName = "byteField";

        public ByteFieldElement(string dt)
            : base(dt, ElemName) {
        }
    }

    internal class UnicodeFieldElement : VectorFieldTypeElement {
        public new const string ElemName = "unicodeField";

        public UnicodeFieldElement(string dt)
            : base(dt, ElemName) {
        }
    }

    internal class DefaultValueElement : FieldTypeAttrNamespace {
        public new const string ElemName = "defaultValue";
        /// <summary>
        /// Attribute that holds the default value text.
        /// </summary>
        public const string ValAtt = "value";

        public DefaultValueElement()
            : base(ElemName) {
        }
    }

    internal class HeadingsElement : FieldTypeAttrNamespace {
        public new const string ElemName = "heading";

        public HeadingsElement()
            : base(ElemName) {
        }
    }
}
