/*
 * Describes each result or parameter column as a SqlColAttr: its SQL type text, the bytes it takes
 * in column metadata and row data, and how to set up and fill an input SqlParameter for it.
 * FromFieldType is the entry point. It picks a subclass from the SqlDbType, the nullability and
 * the large-value flag, builds it with the size, precision or scale of the field, then stamps
 * SqlType, ColumnName and IsNullable onto it. The subclasses are layered by wire shape:
 * fixed-length types with no length prefix, types with a 1-, 2- or 4-byte length prefix, and
 * collated strings with extra type info. Byte widths for the integer, money, float and date types
 * come from the shared SqlIntTdsHelper table, and CoerceValue trims date and time values before
 * they are sent.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;

namespace CYRIVO.DataGate.ADO
{
    using Common;

    // See: http://msdn.microsoft.com/en-us/library/dd357543.aspx

    internal abstract class SqlColAttr
    {
        #region SqlTypeMap

        /// <summary>
        /// Built lazily by SqlTypeMap on first read and kept for the life of the process;
        /// SqlColSpec looks SqlType up here, so a type without an entry makes that lookup throw
        /// KeyNotFoundException.
        /// </summary>
        private static IDictionary<SqlDbType, string> s_sqlTypeMap;

        private static IDictionary<SqlDbType, string> SqlTypeMap
        {
            get
            {
                if (s_sqlTypeMap == null)
                {
                    // Capacity is sized to the number of SqlDbType values; Image is written as
                    // varbinary(max) and Structured as tvp, so those entries differ from the enum
                    // names.
                    s_sqlTypeMap = new Dictionary<SqlDbType, string>(Enum.GetValues(typeof(SqlDbType)).Length)
                    {
                        { SqlDbType.BigInt,           "bigint"           },
                        { SqlDbType.Binary,           "binary"           },
                        { SqlDbType.Bit,              "bit"              },
                        { SqlDbType.Char,             "char"             },
                        { SqlDbType.DateTime,         "datetime"         },
                        { SqlDbType.Decimal,          "decimal"          },
                        { SqlDbType.Float,            "float"            },
                        { SqlDbType.Image,            "varbinary(max)"   },
                        { SqlDbType.Int,              "int"              },
                        { SqlDbType.Money,            "money"            },
                        { SqlDbType.NChar,            "nchar"            },
                        { SqlDbType.NText,            "ntext"            },
                        { SqlDbType.NVarChar,         "nvarchar"         },
                        { SqlDbType.Real,             "real"             },
                        { SqlDbType.UniqueIdentifier, "uniqueidentifier" },
                        { SqlDbType.SmallDateTime,    "smalldatetime"    },
                        { SqlDbType.SmallInt,         "smallint"         },
                        { SqlDbType.SmallMoney,       "smallmoney"       },
                        { SqlDbType.Text,             "text"             },
                        { SqlDbType.Timestamp,        "timestamp"        },
                        { SqlDbType.TinyInt,          "tinyint"          },
                        { SqlDbType.VarBinary,        "varbinary"        },
                        { SqlDbType.VarChar,          "varchar"          },
                        { SqlDbType.Variant,          "sql_variant"      },
                        { SqlDbType.Xml,              "xml"              },
                        { SqlDbType.Udt,              "udt"              },
                        { SqlDbType.Structured,       "tvp"              },
                        { SqlDbType.Date,             "date"             },
                        { SqlDbType.Time,             "time"             },
                        { SqlDbType.DateTime2,        "datetime2"        },
                        { SqlDbType.DateTimeOffset,   "datetimeoffset"   }
                    };
                }

                return s_sqlTypeMap;
            }
        }

        #endregion SqlTypeMap

        /// <summary>
        /// Every column starts with 3 bytes of field info, and none of the subclasses here override
        /// that.
        /// </summary>
        public SqlColAttr()
        { this.ColFieldInfoLength = 3; }

        /// <summary>
        /// The constructors do not set SqlType, ColumnName or IsNullable; FromFieldType assigns
        /// them after building the object, so anything that reads SqlType (the integer
        /// FieldDataLength lookups, SqlColSpec) gives a meaningful result only after that.
        /// </summary>
        public SqlDbType SqlType { get; protected set; }
        public string ColumnName { get; protected set; }
        public bool IsNullable { get; protected set; }

        /// <summary>
        /// Bytes of type info in the column's metadata entry; each wire-shape base class below
        /// defines it.
        /// </summary>
        public abstract int TypeInfoLength { get; }
        /// <summary>
        /// Size of this column's metadata entry: 7 fixed bytes, two bytes per character of the
        /// name, and the type info. For a non-null int named ID that is 7 + 4 + 1 = 12; a nullable
        /// int gets 13, because its type info is 2 bytes.
        /// </summary>
        public int ColMetadataColEntryLength
        { get { return 7 + (2 * ColumnName.Length) + TypeInfoLength; } }

        public virtual int ColFieldInfoLength
        { get; private set; }

        /// <summary>
        /// Width of the length prefix written before each value in a row; together with
        /// FieldDataLength it makes up RowTokenFieldLength.
        /// </summary>
        public abstract int FieldDataPrefixLength { get; }
        public abstract int FieldDataLength { get; }
        /// <summary>
        /// Bytes one value takes in a row: length prefix plus data. A non-null int gives 0 + 4 = 4,
        /// a nullable int 1 + 4 = 5, and a non-max nvarchar of 40 bytes 2 + 40 = 42.
        /// </summary>
        public int RowTokenFieldLength
        { get { return FieldDataPrefixLength + FieldDataLength; } }

        /// <summary>
        /// Builds a ready-to-use input parameter: the name goes on a new SqlParameter, the column's
        /// type metadata is applied, then the value is coerced and the direction is set to Input.
        /// Callers pass DBNull.Value for SQL NULL.
        /// </summary>
        public SqlParameter ToInputParameter(string name, object value)
        {
            // MakeInputParameter has already applied the SqlDbType and the size, precision or
            // scale, so only the value and the direction are filled in here.
            var par = MakeInputParameter(name);
            // DBNull skips CoerceValue, because the date and time overrides cast their argument to
            // DateTime and would throw on it.
            par.Value = value == DBNull.Value ? DBNull.Value : CoerceValue(value);
            par.Direction = ParameterDirection.Input;
            return par;
        }

        /// <summary>
        /// Hook for subclasses that must reshape a value before it is sent; the base returns it
        /// unchanged.
        /// </summary>
        public virtual object CoerceValue(object value)
        { return value; }

        public void SetInputParameterMetadata(SqlParameter param)
        {
            // The type goes on first, then the subclass sets Size, Precision or Scale for it.
            param.SqlDbType = SqlType;
            SetInputParameterMetadataImpl(param);
        }

        /// <summary>
        /// Type text for SQL statements; subclasses append a length, precision or scale, e.g.
        /// decimal(18,2) or time(7).
        /// </summary>
        public virtual string SqlColSpec
        { get { return SqlTypeMap[SqlType]; } }

        protected abstract void SetInputParameterMetadataImpl(SqlParameter param);

        /// <summary>
        /// Used by ToInputParameter; it runs the same SetInputParameterMetadata path that a caller
        /// can apply to an existing parameter.
        /// </summary>
        protected SqlParameter MakeInputParameter(string name)
        {
            var par = new SqlParameter
            {
                ParameterName = name
            };

            SetInputParameterMetadata(par);
            return par;
        }

        #region Factory #2

        // From:  http://technet.microsoft.com/en-us/library/ms188362.aspx

        public static SqlColAttr FromFieldType(FieldType ft, string colName, SqlDbType sqlType, bool isNullable, bool isLargeValueType, int precision, int scale)
        {
            // Stays null for every type below that has no class to build, which turns into an
            // ArgumentException naming that type after the switch.
            SqlColAttr attr = null;

            // Nullability picks between prefixed and fixed-length classes for the numeric and date
            // types, and isLargeValueType picks the max variants for VarBinary, VarChar and
            // NVarChar.
            switch (sqlType)
            {
            // Both float classes reduce any precision to 24 or 53; the int argument is cast to a
            // byte first.
            case SqlDbType.Float:
                attr = isNullable
                    ? (SqlColAttr)new SqlFloatNullColAttr       ((Byte)precision)
                    : (SqlColAttr)new SqlFloatNonNullColAttr((Byte)precision);
                break;

            // Real values take 4 bytes; nullable columns get a 1-byte length prefix and 2 bytes of
            // type info (SqlRealNullColAttr derives from SqlIntNColAttr), non-null columns none
            // and 1 byte.
            case SqlDbType.Real:    attr = isNullable ? (SqlColAttr)new SqlRealNullColAttr() : (SqlColAttr)new SqlRealNonNullColAttr();    break;

            case SqlDbType.BigInt:      // SQL BIGINT
            case SqlDbType.Bit:         // SQL BIT
            case SqlDbType.Int:         // SQL INT
            case SqlDbType.Money:       // SQL MONEY
            case SqlDbType.SmallInt:    // SQL SMALLINT
            case SqlDbType.SmallMoney:  // SQL SMALLMONEY
            case SqlDbType.TinyInt:     // SQL TINYINT
            case SqlDbType.Date:        // SQL DATE
                // Nullable columns get SqlIntNColAttr (1-byte length prefix, 2 bytes of type info)
                // and non-null columns get SqlIntColAttr (no prefix, 1 byte). Data widths come
                // from SqlIntTdsHelper, e.g. 2 for SmallInt and 3 for Date.
                attr = isNullable ? (SqlColAttr)new SqlIntNColAttr(sqlType) : (SqlColAttr)new SqlIntColAttr(sqlType);
                break;

            // Chosen whatever the nullability; a scale outside 0 to 7 makes the constructor throw.
            case SqlDbType.DateTime2:   attr = new SqlDateTime2ColAttr(scale);          break;
            // This value is handled as Decimal and sqlType is rewritten, so SqlType holds Decimal
            // and SqlColSpec finds the decimal entry; the type map has no key for the raw value.
            // Precision and scale come from ft, not from the precision and scale arguments.
            case (SqlDbType)SqlDbType_Extended.Numeric:
            case SqlDbType.Decimal:     sqlType = SqlDbType.Decimal;
                                        attr = new SqlDecimalColAttr(ft.Precision, ft.Scale); break;

            // Large-value columns become varbinary(max), with parameter Size -1 and a limit of
            // 32766 on ft.ByteLength; the others keep ft.ByteLength as their column size, capped
            // at 8000.
            case SqlDbType.VarBinary:   attr = isLargeValueType ? (SqlColAttr)new SqlVarBinMaxColAttr(ft.ByteLength) : (SqlColAttr)new SqlBinaryColAttr(sqlType, ft.ByteLength); break;
            case SqlDbType.Binary:      attr = new SqlBinaryColAttr(sqlType, ft.ByteLength);        break;
            case SqlDbType.Char:        attr = new SqlCharColAttr(sqlType, ft.ByteLength);          break;
            // Char and non-max VarChar share SqlCharColAttr, whose size is the byte length from
            // ft, up to 8000.
            case SqlDbType.VarChar:     attr = isLargeValueType ? (SqlColAttr)new SqlVarCharMaxColAttr(sqlType, ft.ByteLength) : (SqlColAttr)new SqlCharColAttr(sqlType, ft.ByteLength);      break;
            // ft.ByteLength counts bytes, and SqlNCharColAttr halves it for the parameter size, so
            // 40 bytes means 20 characters.
            case SqlDbType.NChar:       attr = new SqlNCharColAttr(sqlType, ft.ByteLength);         break;
            case SqlDbType.NVarChar:    attr = isLargeValueType ? (SqlColAttr)new SqlVarCharMaxColAttr(sqlType, ft.ByteLength) : (SqlColAttr)new SqlNCharColAttr(sqlType, ft.ByteLength);     break;
            case SqlDbType.UniqueIdentifier: attr = new SqlGuidColAttr();                           break;
            case SqlDbType.Timestamp:   attr = new SqlRowVerColAttr();                              break;
            case SqlDbType.Time:        attr = new SqlTimeColAttr(scale);                           break;
            case SqlDbType.DateTime:
            // Which class is built also depends on the DataGate field type; see
            // SqlDateTimeAttr.Create.
            case SqlDbType.SmallDateTime: attr = SqlDateTimeAttr.Create(sqlType, isNullable, ft);   break;
            case SqlDbType.Image:                                                                   break; // Not supported by DataGate
            case SqlDbType.NText:                                                                   break; // We're supposed to use 'nvarchar(max)'
            case SqlDbType.Text:                                                                    break; // We're supposed to use 'varchar(max)'
            case SqlDbType.Variant:                                                                 break; // Not supported by DataGate
            case SqlDbType.Xml:                                                                     break; // Not supported by DataGate
            case SqlDbType.Udt:                                                                     break; // Not supported by DataGate
            case SqlDbType.Structured:                                                              break; // Not supported by DataGate
            case SqlDbType.DateTimeOffset:                                                          break; // Not supported by DataGate
            }

            if (attr == null)
                throw new ArgumentException(string.Format("SqlDbType.{0} is not supported", sqlType), "sqlType");

            // Set after construction, so the constructors cannot rely on these values; SqlType
            // also picks up the Decimal value rewritten above.
            attr.SqlType    = sqlType;
            attr.ColumnName = colName;
            attr.IsNullable = isNullable;
            return attr;
        }

        #endregion Factory
    }

    #region Fixed-length col attr

    /// <summary>
    /// Fixed-length types: one byte of type info and no length prefix, so a row field is just
    /// FieldDataLength bytes.
    /// </summary>
    internal abstract class SqlFixedLenTypeColAttr : SqlColAttr
    {
        protected SqlFixedLenTypeColAttr()
        {}

        public override int TypeInfoLength
        { get { return 1; } }

        public override int FieldDataPrefixLength
        { get { return 0; } }
    }

    #endregion Fixed-length col attr

    #region Var-length col attr

    internal abstract class SqlVarLenTypeColAttr : SqlColAttr
    {
        /// <summary>
        /// Both the prefix width and the extra type-info bytes: lenType 2 gives TypeInfoLength 3
        /// and FieldDataPrefixLength 2, and lenType 4 gives 5 and 4.
        /// </summary>
        private readonly int m_lenType;

        public SqlVarLenTypeColAttr(int lenType)
        {
            if (lenType != 1 && lenType != 2 && lenType != 4)
                throw new ArgumentOutOfRangeException("lenType");

            m_lenType = lenType;
        }

        public override int TypeInfoLength
        { get { return 1 + m_lenType; } }

        public override int FieldDataPrefixLength
        { get { return m_lenType; } }
    }

    /// <summary>
    /// One-byte length prefix: type info is 1 + 1 = 2 bytes and the prefix is 1 byte, the same
    /// numbers base(1) would give; the parameter Size is set to the data width.
    /// </summary>
    internal abstract class SqlByteLenTypeColAttr : SqlVarLenTypeColAttr
    {
        public SqlByteLenTypeColAttr()
            : base(1)
        {}

        public override int TypeInfoLength
        { get { return 2; } }

        public override int FieldDataPrefixLength
        { get { return 1; } }

        protected override void SetInputParameterMetadataImpl(SqlParameter param)
        { param.Size = this.FieldDataLength; }
    }

    #endregion Var-length col attr

    #region Int-length col attr

    #region SqlIntColAttr / SqlIntNColAttr base class and helper classes

    /// <summary>
    /// Value widths in bytes for the fixed-size numeric and date types, shared through the single
    /// Default instance; the private constructor keeps callers from building other tables.
    /// </summary>
    internal class SqlIntTdsHelper : Dictionary<SqlDbType, int>
    {
        public static SqlIntTdsHelper Default
        { get { return s_default; } }

        private SqlIntTdsHelper()
        {}

        /// <summary>
        /// Constructors of the integer-family classes call this, so an unknown type fails at
        /// construction and not with KeyNotFoundException when FieldDataLength is read; Decimal,
        /// for instance, is rejected.
        /// </summary>
        public static void Validate(SqlDbType type)
        {
            if (!Default.Keys.Contains(type))
                throw new ArgumentOutOfRangeException("type");
        }

        /// <summary>
        /// Float's entry only serves Validate, because both float classes override FieldDataLength;
        /// Real reads its 4 bytes from here.
        /// </summary>
        private static readonly SqlIntTdsHelper s_default
            = new SqlIntTdsHelper
            {
                { SqlDbType.Bit,            1 },
                { SqlDbType.TinyInt,        1 },
                { SqlDbType.Int,            4 },
                { SqlDbType.SmallInt,       2 },
                { SqlDbType.BigInt,         8 },
                { SqlDbType.Money,          8 },
                { SqlDbType.SmallMoney,     4 },
                { SqlDbType.DateTime,       8 },
                { SqlDbType.SmallDateTime,  4 },
                { SqlDbType.Float,          8 },
                { SqlDbType.Real,           4 },
                { SqlDbType.Date,           3 }
            };
    }

    /// <summary>
    /// Nullable form of the fixed-size types: each value carries a 1-byte length prefix, and the
    /// data width is looked up by SqlType, so SqlType must already be set.
    /// </summary>
    internal class SqlIntNColAttr : SqlByteLenTypeColAttr
    {
        public SqlIntNColAttr(SqlDbType type)
        {
            // Checks the constructor argument, not SqlType, which has no value yet at this point.
            SqlIntTdsHelper.Validate(type);
        }

        public override int FieldDataLength
        { get { return SqlIntTdsHelper.Default[SqlType]; } }

        protected override void SetInputParameterMetadataImpl(SqlParameter param)
        { param.Size = this.FieldDataLength; }
    }

    internal class SqlRealNullColAttr : SqlIntNColAttr
    {
        public SqlRealNullColAttr()
            : base(SqlDbType.Real)
        {}
    }

    /// <summary>
    /// Shared by the nullable and non-null float classes, so both round the precision and derive
    /// the size and type text the same way.
    /// </summary>
    internal class SqlFloatColHelper
    {
        private readonly byte m_precision;

        public SqlFloatColHelper(byte precision)
        {
            // Precision up to 24 is stored as 24 and anything above as 53. For example 10 becomes
            // 24 (4 bytes, float(24)) and 30 becomes 53 (8 bytes, float(53)); 0 also maps to 24.
            m_precision = precision < 25 ? (byte)24 : (byte)53;
        }

        public int FieldDataLength
        {
            get { return m_precision < 25 ? 4 : 8; }
        }

        public void SetInputParameterMetadata(SqlParameter param)
        {
            // Only Precision is set; the float classes leave Size as it is.
            param.Precision = m_precision;
        }

        public string GetSqlColSpec(string baseType)
        {
            return string.Format("{0}({1:D})", baseType, m_precision);
        }
    }

    /// <summary>
    /// Nullable float: keeps SqlIntNColAttr's 1-byte prefix and type info, but takes the data
    /// width, parameter precision and type text from the helper.
    /// </summary>
    internal class SqlFloatNullColAttr : SqlIntNColAttr
    {
        private readonly SqlFloatColHelper m_helper;

        public SqlFloatNullColAttr(byte prec)
            : base(SqlDbType.Float)
        {
            m_helper = new SqlFloatColHelper(prec);
        }

        public override int FieldDataLength
        { get { return m_helper.FieldDataLength; } }

        protected override void SetInputParameterMetadataImpl(SqlParameter param)
        { m_helper.SetInputParameterMetadata(param); }

        /// <summary>
        /// base.SqlColSpec resolves to the map entry float, which gives e.g. float(53).
        /// </summary>
        public override string SqlColSpec
        { get { return m_helper.GetSqlColSpec(base.SqlColSpec); } }
    }

    #endregion SqlIntColAttr / SqlIntNColAttr base class and helper classes

    #region SqlIntColAttr (Concrete classes)

    /// <summary>
    /// SqlColAttr class for:
    /// 
    ///  SqlDbType.BigInt
    ///  SqlDbType.Bit
    ///  SqlDbType.Int
    ///  SqlDbType.Money
    ///  SqlDbType.SmallInt
    ///  SqlDbType.SmallMoney
    ///  SqlDbType.TinyInt
    /// </summary>
    internal class SqlIntColAttr : SqlFixedLenTypeColAttr
    {
        public SqlIntColAttr(SqlDbType type)
        {
            SqlIntTdsHelper.Validate(type);
        }

        /// <summary>
        /// Width read from SqlIntTdsHelper by SqlType, e.g. 8 for BigInt or Money and 1 for Bit.
        /// </summary>
        public override int FieldDataLength
        { get { return SqlIntTdsHelper.Default[SqlType]; } }

        protected override void SetInputParameterMetadataImpl(SqlParameter param)
        { param.Size = this.FieldDataLength; }
    }

    #endregion SqlIntColAttr (Concrete classes)

    #region SqlIntColAttr (Concrete classes)


    internal class SqlRealNonNullColAttr : SqlIntColAttr
    {
        public SqlRealNonNullColAttr()
            : base(SqlDbType.Real)
        {}
    }

    /// <summary>
    /// Non-null float: fixed-length with no prefix, but the data width, precision and type text
    /// come from SqlFloatColHelper, so precision 53 yields 8 data bytes and float(53).
    /// </summary>
    internal class SqlFloatNonNullColAttr : SqlIntColAttr
    {
        private readonly SqlFloatColHelper m_helper;

        public SqlFloatNonNullColAttr(byte prec)
            : base(SqlDbType.Float)
        {
            m_helper = new SqlFloatColHelper(prec);
        }

        public override int FieldDataLength
        { get { return m_helper.FieldDataLength; } }

        protected override void SetInputParameterMetadataImpl(SqlParameter param)
        { m_helper.SetInputParameterMetadata(param); }

        public override string SqlColSpec
        { get { return m_helper.GetSqlColSpec(base.SqlColSpec); } }
    }

    #endregion SqlIntColAttr (Concrete classes)

    #endregion Int-length col attr

    #region DateTime2

    /// <summary>
    /// Shared base for time and datetime2: a one-byte length prefix, and a scale limited to 0 to 7
    /// that is copied to the parameter's Scale.
    /// </summary>
    internal abstract class SqlFractionalSecondsColAttr : SqlByteLenTypeColAttr
    {
        private readonly byte m_scale;

        public SqlFractionalSecondsColAttr(int scale)
        {
            if (0 > scale || scale > 7)
                throw new ArgumentOutOfRangeException("scale");

            m_scale = (byte)scale;
        }

        public byte Scale
        { get { return m_scale; } }

        protected override void SetInputParameterMetadataImpl(SqlParameter param)
        { param.Scale = this.Scale; }
    }

    internal class SqlTimeColAttr : SqlFractionalSecondsColAttr
    {
        public SqlTimeColAttr(int scale)
            : base(scale)
        {
            // Data width grows with scale: 0 to 2 gives 3 bytes, 3 or 4 gives 4, and 5 to 7 gives
            // 5, so scale 7 means 5 bytes and time(7).
            this.FieldDataLength = scale < 3 ? 3 : (scale < 5 ? 4 : 5);
        }

        public override int FieldDataLength { get; }

        /// <summary>
        /// Sends only the time of day of the DateTime, as a TimeSpan, and drops the date; a value
        /// that is not a DateTime makes the cast throw.
        /// </summary>
        public override object CoerceValue(object value)
        { return ((DateTime)value).TimeOfDay; }

        protected override void SetInputParameterMetadataImpl(SqlParameter param)
        { param.Scale = this.Scale; }

        public override string SqlColSpec
        { get { return string.Format("{0}({1:D})", base.SqlColSpec, this.Scale); } }
    }

    internal class SqlDateTime2ColAttr : SqlFractionalSecondsColAttr
    {
        public SqlDateTime2ColAttr(int scale)
            : base(scale)
        {
            // Three bytes more than time at each scale band: 0 to 2 gives 6, 3 or 4 gives 7, and 5
            // to 7 gives 8, so datetime2(3) takes 7 bytes.
            this.FieldDataLength = scale < 3 ? 6 : (scale < 5 ? 7 : 8);
        }

        public override int FieldDataLength { get; }

        protected override void SetInputParameterMetadataImpl(SqlParameter param)
        { param.Scale = this.Scale; }

        public override string SqlColSpec
        { get { return string.Format("{0}({1:D})", base.SqlColSpec, this.Scale); } }
    }

    #endregion DateTime2

    #region Byte-vector types

    /// <summary>
    /// Base for binary and character columns, with a 2-byte length prefix and 3 bytes of type info;
    /// FieldDataLength is the declared length in bytes.
    /// </summary>
    internal class SqlVectorColAttr : SqlVarLenTypeColAttr
    {
        #region Static methods

        protected static void AssertValidVectorType(SqlDbType type, params SqlDbType[] validTypes)
        {
            if (!validTypes.Contains(type))
                throw new ArgumentException("type");
        }

        protected static void AssertValidColLength(int len)
        {
            // Non-max columns accept byte lengths up to 8000; the max variants use the 32766 limit
            // below.
            if (len > 8000)
                throw new ArgumentOutOfRangeException("len");
        }

        protected static void AssertValidMaxColLength(int len)
        {
            if (len > 32766)
                throw new ArgumentOutOfRangeException("len");
        }

        #endregion Static methods

        public SqlVectorColAttr(int length)
            : base(2)
        {
            // Stored before the subclass constructor checks it against the 8000 or 32766 limit.
            this.FieldDataLength = length;
        }

        public override int FieldDataLength { get; }

        protected override void SetInputParameterMetadataImpl(SqlParameter param)
        { param.Size = this.FieldDataLength; }

        /// <summary>
        /// Gives the type with its byte length, e.g. binary(16) or varchar(50).
        /// </summary>
        public override string SqlColSpec
        { get { return string.Format("{0}({1:D})", base.SqlColSpec, this.FieldDataLength); } }
    }

    // VarBinary, Binary
    internal class SqlBinaryColAttr : SqlVectorColAttr
    {
        private static readonly SqlDbType[] s_validTypes = new[] { SqlDbType.VarBinary, SqlDbType.Binary };

        public SqlBinaryColAttr(SqlDbType type, int len)
            : base(len)
        {
            SqlVectorColAttr.AssertValidVectorType(type, s_validTypes);
            SqlVectorColAttr.AssertValidColLength(len);
        }
    }

    internal class SqlVarBinMaxColAttr : SqlVectorColAttr
    {
        public SqlVarBinMaxColAttr(int len)
            : base(len)
        {
            SqlVectorColAttr.AssertValidMaxColLength(len);
        }

        /// <summary>
        /// Size -1 tells SqlClient that the parameter is a max-size value, not a bounded one.
        /// </summary>
        protected override void SetInputParameterMetadataImpl(SqlParameter param)
        { param.Size = -1; }

        public override string SqlColSpec
        { get { return base.SqlColSpec.Substring(0, base.SqlColSpec.IndexOf('(')) + "(max)"; } }
    }

    #endregion Byte-vector types

    #region Collated types

    /// <summary>
    /// Character types add five bytes to the type info, so a char column has 3 + 5 = 8 bytes of it,
    /// and its metadata entry for a column named ID is 7 + 4 + 8 = 19.
    /// </summary>
    internal abstract class SqlCollatedVecColAttr : SqlVectorColAttr
    {
        public SqlCollatedVecColAttr(int len)
            : base(len)
        {}

        public override int TypeInfoLength
        { get { return base.TypeInfoLength + 5; } }
    }

    // Char, VarChar
    internal class SqlCharColAttr : SqlCollatedVecColAttr
    {
        private static readonly SqlDbType[] s_allowedTypes = new[] { SqlDbType.Char, SqlDbType.VarChar };

        public SqlCharColAttr(SqlDbType type, int len)
            : base(len)
        {
            SqlVectorColAttr.AssertValidVectorType(type, s_allowedTypes);
            SqlVectorColAttr.AssertValidColLength(len);
        }
    }

    // NChar, NVarChar
    internal class SqlNCharColAttr : SqlCollatedVecColAttr
    {
        private static readonly SqlDbType[] s_allowedTypes = new[] { SqlDbType.NChar, SqlDbType.NVarChar };

        public SqlNCharColAttr(SqlDbType type, int len)
            : base(len)
        {
            SqlVectorColAttr.AssertValidVectorType(type, s_allowedTypes);
            SqlVectorColAttr.AssertValidColLength(len);
        }

        /// <summary>
        /// FieldDataLength is in bytes and the parameter Size is in characters, so 40 bytes become
        /// Size 20.
        /// </summary>
        protected override void SetInputParameterMetadataImpl(SqlParameter param)
        { param.Size = this.FieldDataLength / 2; }

        public override string SqlColSpec
        { get { return string.Format("{0}({1:D})", base.SqlColSpec, this.FieldDataLength / 2); } }
    }

    internal class SqlVarCharMaxColAttr : SqlCollatedVecColAttr
    {
        /// <summary>
        /// Shared by varchar(max) and nvarchar(max); len only has to stay within 32766, and it is
        /// kept as FieldDataLength for the size sums.
        /// </summary>
        private static readonly SqlDbType[] s_allowedTypes = new[] { SqlDbType.VarChar, SqlDbType.NVarChar };

        public SqlVarCharMaxColAttr(SqlDbType type, int len)
            : base(len)
        {
            SqlVectorColAttr.AssertValidVectorType(type, s_allowedTypes);
            SqlVectorColAttr.AssertValidMaxColLength(len);
        }

        /// <summary>
        /// Size -1 marks the parameter as max-size, as for varbinary(max).
        /// </summary>
        protected override void SetInputParameterMetadataImpl(SqlParameter param)
        { param.Size = -1; }

        public override string SqlColSpec
        { get { return base.SqlColSpec.Substring(0, base.SqlColSpec.IndexOf('(')) + "(max)"; } }
    }

    #endregion Collated types

    #region Uniqueidentifier

    internal class SqlGuidColAttr : SqlByteLenTypeColAttr
    {
        /// <summary>
        /// Guid values are 16 bytes sent with a 1-byte prefix; SqlByteLenTypeColAttr sets the
        /// parameter Size to 16.
        /// </summary>
        public override int FieldDataLength
        { get { return 16; } }
    }

    #endregion Uniqueidentifier

    #region Rowversion (Timestamp)

    /// <summary>
    /// aka Timestamp (confusing, but true)
    /// </summary>
    internal class SqlRowVerColAttr : SqlByteLenTypeColAttr
    {
        public override int FieldDataLength
        { get { return 8; } }
    }

    #endregion Rowversion (Timestamp)

    #region Decimal

    internal class SqlDecimalColAttr : SqlColAttr
    {
        private readonly byte m_prec, m_scale;

        public SqlDecimalColAttr(int prec, int scale)
        {
            // Precision must be 0 to 38 and no smaller than the scale; for example precision 1
            // with scale 2 throws.
            if (prec < scale || 0 > prec || prec > 38)
                throw new ArgumentOutOfRangeException("prec");

            m_prec = (byte)prec;
            m_scale = (byte)scale;
            // One byte plus a part that grows with precision: below 10 it is 4, below 20 it is 8,
            // below 29 it is 12, otherwise 16. Precision 18 gives 9 bytes and precision 38 gives
            // 17.
            this.FieldDataLength = 1
                + (prec < 10 ? 4
                   : (prec < 20 ? 8
                      : (prec < 29 ? 12 : 16)));
        }

        /// <summary>
        /// Four bytes of type info, with a 1-byte length prefix on each value.
        /// </summary>
        public override int TypeInfoLength
        { get { return 4; } }

        public override int FieldDataLength { get; }

        public override int FieldDataPrefixLength
        { get { return 1; } }

        /// <summary>
        /// Both precision and scale go on the parameter; SqlColSpec prints the same pair, e.g.
        /// decimal(18,2).
        /// </summary>
        protected override void SetInputParameterMetadataImpl(SqlParameter param)
        {
            param.Precision = m_prec;
            param.Scale = m_scale;
        }

        public override string SqlColSpec
        { get { return string.Format("{0}({1:D},{2:D})", base.SqlColSpec, m_prec, m_scale); } }
    }

    #endregion Decimal

    #region Date, DateTime, SmallDateTime

    // Date:    1/1/0001...12/31/9999
    // 
    // SQL DATETIME - bytes  8 (floating point, days since 1/1/1900, & hundredths of second)
    // DG  DATE     - bytes  8 (time section is zeroed out)
    // 
    // SQL SMALLDATETIME - bytes  4 (unsigned int, days since 1/1/1900 & minutes since midnight)
    // DG  DATE          - bytes  8 (time section is zeroed out)

    internal class SqlNDateTimeAttr : SqlIntNColAttr
    {
        /// <summary>
        /// DataGate field type that decides how CoerceValue trims the value.
        /// </summary>
        private readonly DataTypes m_dgType;

        public SqlNDateTimeAttr(SqlDbType sqlType, DataTypes dgType)
            : base(sqlType)
        {
            m_dgType = dgType;
        }

        /// <summary>
        /// Nullable counterpart of SqlDateTimeAttr: the same coercion, but with a 1-byte length
        /// prefix and 2 bytes of type info.
        /// </summary>
        public override object CoerceValue(object value)
        { return SqlDateTimeAttr.CoerceDateTime(m_dgType, (DateTime)value); }
    }

    internal class SqlDateTimeAttr : SqlIntColAttr
    {
        private readonly DataTypes m_dgType;

        /// <summary>
        /// <para>In T-SQL, datetime columns go back to 1/1/1753, and smalldatetime goes back to 1/1/1900.
        /// When sent as the string "1/1/1753", SQL Server will do the conversion and report back:</para>
        /// <para>'datetime' type:       {"The conversion of a char data type to a datetime data type resulted in an out-of-range datetime value."}</para>
        /// <para>'smalldatetime' type:  {"Conversion failed when converting datetime from character string."}</para>
        /// <para>However, we can pass datetimes here as January 1, 1753 thru 12/31/9999
        /// and they get converted correctly to datetime, but don't work for smalldatetime
        /// fields in a table (the jury is still out on smalldatetime columns as input parameters;
        /// smalldatetime fields in a table don't work, but we don't have a mechanism to
        /// pass parameter metadata so this may work with parameters).</para>
        /// </summary>
        public static DateTime ZeroDay
        { get { return s_sqlDateTimeDayZero; } }

        /// <summary>
        /// Date part given to time-only values by CoerceDateTime.
        /// </summary>
        private static readonly DateTime s_sqlDateTimeDayZero = new DateTime(1900, 1, 1);

        /// <summary>
        /// DataGate Date and Time fields get attributes that coerce the value, while Timestamp
        /// fields get plain SqlIntColAttr or SqlIntNColAttr, which pass the DateTime through whole.
        /// Any other DataGate type, or an sqlType other than DateTime or SmallDateTime, throws
        /// ArgumentException. Widths come from SqlIntTdsHelper: 8 bytes for datetime and 4 for
        /// smalldatetime.
        /// </summary>
        public static SqlColAttr Create(SqlDbType sqlType, bool isNullable, FieldType dgField)
        {
            switch (sqlType)
            {
            case SqlDbType.DateTime:
            case SqlDbType.SmallDateTime:
                    DataTypes type = dgField.DataType;
                    if (type == DataTypes.Date || type == DataTypes.Time || type == DataTypes.Timestamp)
                    {
                        return type != DataTypes.Timestamp
                            ? (isNullable ? (SqlColAttr)new SqlNDateTimeAttr(sqlType, type) : new SqlDateTimeAttr(sqlType, type))
                            : (isNullable ? (SqlColAttr)new SqlIntNColAttr(sqlType)        : new SqlIntColAttr(sqlType));
                    }
                    throw new ArgumentException("dgField");
            }

            throw new ArgumentException("sqlType");
        }

        /// <summary>
        /// Time keeps the time of day on the fixed day zero, so a 14:30 value becomes day zero at
        /// 14:30; every other type, Date included, falls to the default branch and loses its time
        /// part.
        /// </summary>
        public static object CoerceDateTime(DataTypes dgType, DateTime value)
        {
            switch (dgType)
            {
            /* Date  */ default: return value.Date;
            /* Time  */  case DataTypes.Time: return s_sqlDateTimeDayZero.Add(value.TimeOfDay);
            }
        }

        public SqlDateTimeAttr(SqlDbType sqlType, DataTypes dgType)
            : base(sqlType)
        {
            m_dgType = dgType;
        }

        public override object CoerceValue(object value)
        { return CoerceDateTime(m_dgType, (DateTime)value); }
    }

    #endregion DateTime / SmallDateTime

    #region ROWSTAT

    /// <summary>
    /// Extra non-null int column named ROWSTAT that SqlColFormat adds to every layout. It has
    /// SqlIntNColAttr's wire shape: a metadata entry of 7 + 14 + 2 = 23 bytes, 3 bytes of field
    /// info, and 1 + 4 = 5 bytes per row.
    /// </summary>
    internal class SqlRowstatColAttr : SqlIntNColAttr
    {
        private static SqlRowstatColAttr m_default;

        /// <summary>
        /// Created on first use and shared after that.
        /// </summary>
        public static SqlRowstatColAttr Default
        { get { return m_default ?? (m_default = new SqlRowstatColAttr()); } }

        private SqlRowstatColAttr()
            : base(SqlDbType.Int)
        {
            this.ColumnName = "ROWSTAT";
            // Set here because FromFieldType does not build this object, and FieldDataLength needs
            // SqlType to find its 4 bytes.
            this.SqlType = SqlDbType.Int;
            this.IsNullable = false;
        }
    }

    #endregion ROWSTAT
}
