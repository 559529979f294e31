using System;
using System.Collections;
using System.Data;
using System.Globalization;
using System.Linq;

using Res = CYRIVO.DataGate.Client.Properties.MiscMessages;


namespace CYRIVO.DataGate.Common {
	/// <summary>
	/// Metadata describing an ADG/400 field's datatype.
	/// </summary>
	public sealed class FieldType {
		/// <summary>
		/// Create a new character FieldType for the specified length.
		/// </summary>
		/// <param name="length">Length in bytes.</param>
		/// <returns>A new FieldType object.</returns>
		public static FieldType NewChar(int length) {
			// The length is taken as given; no range check is made here.
			return new FieldType() { DataType = DataTypes.Char, ByteLength = length };
		}
		/// <summary>
		/// Create a new unicode FieldType for the specified length.
		/// </summary>
		/// <param name="length">Length in bytes. Must be a multiple of the size of a character.</param>
		/// <returns>A new FieldType object.</returns>
		public static FieldType NewUnicode(int length) {
			return new FieldType() { DataType = DataTypes.Unicode, ByteLength = length };
		}
		/// <summary>
		/// Create a new packed-decimal FieldType for the specified precision and scale.
		/// </summary>
		/// <param name="prec">Precision in digits, must be greater than 0 and &lt;= MaxPrecision.</param>
		/// <param name="scale">Scale in digits, must be &lt;= 'prec'</param>
		/// <returns>A new FieldType object.</returns>
		public static FieldType NewPacked(int prec, int scale) {
			// Precision itself is not checked against zero or any maximum here; only scale above
			// precision is refused.
			if (scale > prec) {
				throw new ArgumentOutOfRangeException("scale");
			}

			// Packed storage holds two digits per byte plus a sign nibble, so 7 digits take 7/2+1
			// = 4 bytes and 8 digits take 5.
			return new FieldType() {
				DataType = DataTypes.Packed,
				Precision = prec,
				Scale = scale,
				ByteLength = (prec / 2) + 1
			};
		}
		/// <summary>
		/// Create a new zoned-decimal FieldType for the specified precision and scale.
		/// </summary>
		/// <param name="prec">Precision in digits, must be greater than 0 and &lt;= MaxPrecision.</param>
		/// <param name="scale">Scale in digits, must be &lt;= 'prec'</param>
		/// <returns>A new FieldType object.</returns>
		public static FieldType NewZoned(int prec, int scale) {
			if (scale > prec) {
				throw new ArgumentOutOfRangeException("scale");
			}

			// Zoned storage uses one byte per digit, so ByteLength equals precision.
			return new FieldType() {
				DataType = DataTypes.Zoned,
				Precision = prec,
				Scale = scale,
				ByteLength = prec
			};
		}
		/// <summary>
		/// Create a new binary-decimal FieldType for the specified precision and scale.
		/// </summary>
		/// <param name="prec">Precision in digits, must be greater than 0 and &lt;= 18.</param>
		/// <param name="scale">Scale in digits, must be &lt;= 'prec'</param>
		/// <returns>A new FieldType object.</returns>
		public static FieldType NewBinary(int prec, int scale) {
			// Eighteen digits is the largest precision accepted for binary, which fits in 8 bytes.
			if (prec > 18) {
				throw new ArgumentOutOfRangeException("prec");
			}

			if (scale > prec) {
				throw new ArgumentOutOfRangeException("scale");
			}

			// ByteLength is left at 0 for binary; callers that need a byte size must derive it
			// elsewhere.
			return new FieldType() {
				DataType = DataTypes.Binary,
				Precision = prec,
				Scale = scale
			};
		}
		/// <summary>
		/// Create a new float FieldType for the specified length.
		/// </summary>
		/// <param name="length">Length in bytes, must be 4 or 8 (hardware limit).</param>
		/// <returns>A new FieldType object.</returns>
		public static FieldType NewFloat(int length) {
			// Any length other than 4 or 8 falls through to the exception below.
			switch (length) {
				case 4:
				case 8:
					return new FieldType() { DataType = DataTypes.Float, ByteLength = length };
			}

			throw new ArgumentOutOfRangeException("length");
		}
		/// <summary>
		/// Create a new integer FieldType for the specified length.
		/// </summary>
		/// <param name="length">Length in bytes, must be 2 or 4 (hardware limit).</param>
		/// <returns>A new FieldType object.</returns>
		public static FieldType NewInteger(int length) {
			switch (length) {
				case 2:
				case 4:
					return new FieldType() { DataType = DataTypes.Integer, ByteLength = length };
			}

			throw new ArgumentOutOfRangeException("length");
		}
		/// <summary>
		/// Create a new date/time FieldType for the specified format.
		/// </summary>
		/// <param name="fmt">Format, cannot be HMS.</param>
		/// <returns>A new FieldType object.</returns>
		public static FieldType NewDate(DateTimeFormat fmt) {
			// HMS is a time-only format, so it cannot describe a date.
			if (fmt == DateTimeFormat.HMS) {
				throw new ArgumentOutOfRangeException("fmt");
			}

			var fieldType = new FieldType() { DataType = DataTypes.Date, DateTime = fmt };

			// Lengths are the character widths of each format, e.g. ISO "yyyy-mm-dd" is 10 and JUL
			// "yy/ddd" is 6. A format not listed here leaves ByteLength at 0.
			switch (fmt) {
				case DateTimeFormat.ISO:
				case DateTimeFormat.USA:
				case DateTimeFormat.EUR:
				case DateTimeFormat.JIS:
					fieldType.ByteLength = 10;
					break;
				case DateTimeFormat.YMD:
				case DateTimeFormat.MDY:
				case DateTimeFormat.DMY:
					fieldType.ByteLength = 8;
					break;
				case DateTimeFormat.JUL:
					fieldType.ByteLength = 6;
					break;
			}

			return fieldType;
		}
		/// <summary>
		/// Create a new time FieldType for the specified format.
		/// </summary>
		/// <param name="fmt">Format, cannot be one of the date-only formats (MDY, DMY, YMD, JUL).</param>
		/// <returns>A new FieldType object.</returns>
		public static FieldType NewTime(DateTimeFormat fmt) {
			// Every format not rejected here, including ISO, USA, EUR, JIS and HMS, gets the same
			// 8-byte length.
			switch (fmt) {
				case DateTimeFormat.MDY:
				case DateTimeFormat.DMY:
				case DateTimeFormat.YMD:
				case DateTimeFormat.JUL:
					throw new ArgumentOutOfRangeException("fmt");
			}
	
			return new FieldType() { DataType = DataTypes.Time, DateTime = fmt, ByteLength = 8 };
		}
		/// <summary>
		/// Create a new timestamp FieldType.
		/// </summary>
		/// <returns>A new FieldType object.</returns>
		public static FieldType NewTimestamp() {
			// Timestamps have a fixed 26-byte length whatever their content.
			return new FieldType() { DataType = DataTypes.Timestamp, ByteLength = 26 };
		}
		/// <summary>
		/// Create a new hexidecimal FieldType for the specified length.
		/// </summary>
		/// <param name="length">Length in bytes.</param>
		/// <returns>A new FieldType object.</returns>
		public static FieldType NewHex(int length) {
			return new FieldType() { DataType = DataTypes.Hex, ByteLength = length };
		}
		/// <summary>
		/// Create a new dgType.DBCS FieldType for the specified length.
		/// </summary>
		/// <param name="length">Length in bytes.</param>
		/// <param name="fmt">DBCS format (Open|Closed|Either|Raw).</param>
		/// <returns>A new FieldType object.</returns>
		public static FieldType NewDBCS(int length, DbcsFormat fmt) {
			// None marks "not DBCS", so it cannot be used to build a DBCS field.
			if (fmt == DbcsFormat.None) {
				throw new ArgumentOutOfRangeException("fmt");
			}

			return new FieldType() { DataType = DataTypes.DBCS, Dbcs = fmt, ByteLength = length };
		}
		/// <summary>
		/// Create a new dgType.DontCare FieldType for the specified length.
		/// </summary>
		/// <param name="length">Length in bytes.</param>
		/// <returns>A new FieldType object.</returns>
		public static FieldType NewDontCare(int length) {
			return new FieldType() { DataType = DataTypes.DontCare, ByteLength = length };
		}
		/// <summary>
		/// Create a new byte FieldType
		/// </summary>
		/// <returns>A new FieldType object.</returns>
		public static FieldType NewByte() {
			return new FieldType() { DataType = DataTypes.Byte, ByteLength = 1 };
		}

		/// <summary>
		/// Created lazily by ExtendedProperties so that field types with no extra properties
		/// allocate nothing.
		/// </summary>
		private PropertyCollection m_props;

		/// <summary>
		/// The field type's data type.
		/// </summary>
		public DataTypes DataType { get; internal set; }
		/// <summary>
		/// The field type's length in bytes.
		/// </summary>
		public int ByteLength { get; internal set; }
		/// <summary>
		/// The field type's precision.
		/// </summary>
		public int Precision { get; internal set; }
		/// <summary>
		/// The field type's scale.
		/// </summary>
		public int Scale { get; internal set; }
		/// <summary>
		/// The field type's date/time format.
		/// </summary>
		public DateTimeFormat DateTime { get; internal set; }
		/// <summary>
		/// The field type's DBCS format.
		/// </summary>
		public DbcsFormat Dbcs { get; internal set; }
		/// <summary>
		/// A <see cref="PropertyCollection"/> associated with this field type.
		/// </summary>
		public PropertyCollection ExtendedProperties {
			get {
				if (m_props == null) m_props = new PropertyCollection();

				return m_props;
			}
		}

		/// <summary>
		/// Passing the known byte length avoids parsing the "length" extended property for hex
		/// columns.
		/// </summary>
		internal static object GetColumnDefaultValue(FieldType fieldType, DataColumn col) {
			// better perf when we know the length of a HEX column..
			return GetColumnDefaultValue(col, fieldType.ByteLength);
		}
		/// <summary>
		/// For hex columns the length has to come from the "length" extended property, which must
		/// be present and parse as an integer or an ArgumentException is thrown. Other types leave
		/// hexLength at 0, and it is unused for them.
		/// </summary>
		internal static object GetColumnDefaultValue(DataColumn col) {
			var hexLength = 0;

			if(col.DataType == typeof(byte[])) { // hex
				PropertyCollection props = col.ExtendedProperties;

				if( ! props.Contains( "length" ) || ! int.TryParse((string)props["length"], out hexLength))
					throw new ArgumentException(Res.FieldType_ExtendedPropertiesMissing);
			}

			return GetColumnDefaultValue(col, hexLength);
		}
		internal static object GetColumnDefaultValue(DataColumn col, int hexLength) {
			// Nullable columns always default to DBNull, whatever their type.
			if (col.AllowDBNull) {
				return DBNull.Value; // short-circuit: all other types are null-able (we default to DBNull.Value).
			}

			if (col.DataType == typeof(byte[])) { // only hex data type has byte[] for a backing .NET store
				return new byte[hexLength];
			}

			// Fixed-length strings default to blanks padded to MaxLength, e.g. MaxLength 5 gives "
			// ". Columns marked "varlen" fall through to the table and get an empty string.
			if (col.DataType == typeof(string) && !col.ExtendedProperties.Contains("varlen")) { // char(n)
				return new string(' ', col.MaxLength); // a blank string works for char(n) and unicode(n)
			}

			// Hashtable returns null for a missing key, so an unmapped CLR type reaches the
			// exception below instead of throwing KeyNotFoundException.
			var defValue = s_htDefValues[col.DataType];

			if (defValue == null) {
				throw new ArgumentException(string.Format(Res.Culture, Res.FieldType_UnsupportedColumnDataTypeFormat, col.DataType.ToString(), col.ColumnName));
			}

			return defValue;
		}
		/// <summary>
		/// The table maps Integer to int and Float to float; the byte length picks the real width.
		/// A 2-byte integer becomes short, and any float other than 4 bytes becomes double. Returns
		/// null for a DataTypes value missing from the table.
		/// </summary>
		public static Type GetSystemTypeOfType(DataTypes dt, int byteLength) {
			var type = s_htSystemTypes[dt] as Type;

			if (type == typeof(int))
				type = byteLength == 2 ? typeof(short) : typeof(int);
			else if (type == typeof(float)) {
				type = byteLength == 4 ? typeof(float) : typeof(double);
			}

			return type;
		}

		/// <summary>
		/// Sets the column's CLR type, its extended properties and its default value from this
		/// field type. The "fieldType" property is added last, so Print can rename the nested
		/// type's entry first.
		/// </summary>
		internal void ToColumn(DataColumn col, PrintFieldAttr printAttr) {
			var extProps = col.ExtendedProperties;

			col.DataType = GetSystemTypeOfType(DataType, ByteLength);

			switch (DataType) {
				case DataTypes.DBCS:
					extProps.Add("dbcsSubType", Dbcs.ToString());
					// subType holds the numeric enum value, which is what FromColumn parses back.
					// dbcsSubType holds the name.
					extProps.Add("subType", ((int)Dbcs).ToString(CultureInfo.InvariantCulture));
					var byteLen = ByteLength;
                    extProps.Add("length", byteLen.ToString(CultureInfo.InvariantCulture));
					col.MaxLength = byteLen;
					break;
				case DataTypes.Unicode:
					// MaxLength for Unicode counts characters, so 20 bytes give 10 characters.
					var charLen = ByteLength / sizeof(char);
					extProps.Add("length", charLen.ToString(CultureInfo.InvariantCulture));
					col.MaxLength = charLen;
					break;
				case DataTypes.Char:
					extProps.Add("length", ByteLength.ToString(CultureInfo.InvariantCulture));
					col.MaxLength = ByteLength;
					break;
				case DataTypes.Packed:
				case DataTypes.Zoned:
				case DataTypes.Binary:
					extProps.Add("dgtype", DataType.ToString());
                    extProps.Add("precision", Precision.ToString(CultureInfo.InvariantCulture));
                    extProps.Add("scale", Scale.ToString(CultureInfo.InvariantCulture));
					break;
				case DataTypes.Date:
				case DataTypes.Time:
				case DataTypes.Timestamp:
					var fmt = (int)DateTime;
                    extProps.Add("subType", fmt.ToString(CultureInfo.InvariantCulture));
                    extProps.Add("dateTimeSubType", DateTime.ToString());
					break;
				case DataTypes.Hex:
					extProps.Add("length", ByteLength.ToString(CultureInfo.InvariantCulture));
					break;
				// A print field takes its column shape from its underlying field type. After the
				// nested call, that type's "fieldType" entry is moved to "printDataType", so the
				// outer "fieldType" can be set to Print below. Nested print types are refused
				// because they would recurse.
				case DataTypes.Print:
					if (printAttr == null || printAttr.FieldType.DataType == DataTypes.Print) {
						throw new ArgumentException(Res.FieldType_InvalidPrintFieldDataType);
					}
					printAttr.FieldType.ToColumn(col, null);
					extProps.Add("printDataType", extProps["fieldType"]);
					extProps.Remove("fieldType");
					break;
				case DataTypes.Integer:
					break;
				case DataTypes.Float:
					break;
				case DataTypes.Boolean:
					break;
				default:
					// only when converting a *file from a .gda
					col.AllowDBNull = true;
					col.DataType = typeof(string);
					break;
			}

            extProps.Add("fieldType", DataType.ToString());

			// Must come after DataType and MaxLength are set, because the default depends on both.
			col.DefaultValue = GetColumnDefaultValue(this, col);
		}
		/// <summary>
		/// Rebuilds this field type from properties written by ToColumn. It must read the same
		/// keys, and the Unicode byte/char scaling must match. printAttr is set only for Print
		/// columns.
		/// </summary>
		internal void FromColumn(DataColumn col, out PrintFieldAttr printAttr) {
			printAttr = null;

			var extProps = col.ExtendedProperties;
			DataType = ParseEnum<DataTypes>(col, "fieldType");

			switch (DataType) {
				case DataTypes.DBCS:
					// Parses "subType", which ToColumn writes as the numeric enum value. int.Parse
					// fails on a name, so this must agree with whichever key holds the number.
					Dbcs = ParseIntEnum<DbcsFormat, int>(col, "subType", int.Parse);
					ByteLength = col.MaxLength;
					break;
				case DataTypes.Unicode:
					ByteLength = col.MaxLength * sizeof(char);
					break;
				case DataTypes.Packed:
				case DataTypes.Zoned:
				case DataTypes.Binary:
                    Precision = int.Parse(extProps["precision"] as string, CultureInfo.InvariantCulture);
                    Scale = int.Parse(extProps["scale"] as string, CultureInfo.InvariantCulture);
					break;
				case DataTypes.Date:
				case DataTypes.Time:
				case DataTypes.Timestamp:
					// subType is stored as the numeric enum value, so it round-trips through
					// int.Parse.
					DateTime = ParseIntEnum<DateTimeFormat, int>(col, "subType", int.Parse);
					break;
				case DataTypes.Char:
				case DataTypes.Hex:
                    ByteLength = int.Parse(extProps["length"] as string, CultureInfo.InvariantCulture);
					break;
				case DataTypes.Print:
					// FromColumn reads "fieldType", so the underlying type is swapped in
					// temporarily from "printDataType" and then put back. This leaves the column's
					// properties as they were.
					printAttr = new PrintFieldAttr();
					var printDataType = extProps["fieldType"];
					extProps["fieldType"] = extProps["printDataType"];
					PrintFieldAttr dummy;
					printAttr.FieldType.FromColumn(col, out dummy);
					extProps["fieldType"] = printDataType;
					break;
				case DataTypes.Integer:
					// Width is recovered from the CLR type chosen by GetSystemTypeOfType: short
					// means 2 bytes, anything else 4.
					ByteLength = col.DataType == typeof(short) ? sizeof(short) : sizeof(int);
					break;
				case DataTypes.Float:
					ByteLength = col.DataType == typeof(float) ? sizeof(float) : sizeof(double);
					break;
				case DataTypes.Boolean:
					// Booleans are stored in a 2-byte field.
					ByteLength = sizeof(short);
					break;
			}
		}

		/// <summary>
		/// Throws if the property is missing or is not a valid name of T.
		/// </summary>
		private T ParseEnum<T>(DataColumn col, string epName) {
			var extProps = col.ExtendedProperties;
	
			return (T)Enum.Parse(typeof(T), extProps[epName] as string);
		}
		private T ParseIntEnum<T, U>(DataColumn col, string epName, ParseDelegate<U> parser) {
			var extProps = col.ExtendedProperties;
	
			var intValue = parser(extProps[epName] as string);
	
			return (T)Enum.ToObject(typeof(T), intValue);
		}

		/// <summary>
		/// Internal, so outside code must use the New* factories. ISO and None are the neutral
		/// defaults for the date and DBCS properties.
		/// </summary>
		internal FieldType() { // NOTE: this eliminates the implicit parameterless constructor
			DataType = DataTypes.NoType;
			ByteLength = 0;
			Precision = 0;
			Scale = 0;
			DateTime = DateTimeFormat.ISO;
			Dbcs = DbcsFormat.None;
			m_props = null;
		}

		private delegate U ParseDelegate<U>(string stringForm);

		/// <summary>
		/// Default values for non-nullable columns with no type-specific rule, keyed by CLR type.
		/// </summary>
		private static readonly Hashtable s_htDefValues = new Hashtable(9) { 
			{ typeof(string), string.Empty },
			{ typeof(decimal), decimal.Zero },
			{ typeof(float), 0.0f },
			{ typeof(double), 0.0d },
			{ typeof(short), (short)0 },
			{ typeof(int), 0 },
			{ typeof(DateTime), System.DateTime.MinValue },
			{ typeof(bool), false },
			{ typeof(byte[]), new byte[0] }
		};
		/// <summary>
		/// Base CLR type for each field type. Integer and Float entries are narrowed or widened by
		/// byte length in GetSystemTypeOfType.
		/// </summary>
		private static readonly Hashtable s_htSystemTypes = new Hashtable(Enum.GetValues(typeof(DataTypes)).Length) { 
			{ DataTypes.Binary, typeof(decimal) },
			{ DataTypes.Boolean, typeof(bool) },
			{ DataTypes.Char, typeof(string) },
			{ DataTypes.Date, typeof(DateTime) },
			{ DataTypes.DBCS, typeof(string) },
			{ DataTypes.Float, typeof(float) }, // must be replaced
			{ DataTypes.Hex, typeof(byte[]) },
			{ DataTypes.Integer, typeof(int) }, // must be replaced
			{ DataTypes.Packed, typeof(decimal) },
			{ DataTypes.Time, typeof(DateTime) },
			{ DataTypes.Timestamp, typeof(DateTime) },
			{ DataTypes.Unicode, typeof(string) },
			{ DataTypes.Zoned, typeof(decimal) },
			{ DataTypes.Print, typeof(string) },
			{ DataTypes.NoType, typeof(string) }
		};
	}
}
