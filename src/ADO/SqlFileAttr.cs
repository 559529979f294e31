/*
 * Converts field definitions between the ADB field model and SQL Server column types, in both
 * directions. MapAdbTypeToDmoType builds a SQL type string from an ADB field. Long, out-of-row and
 * date/time fields get a four-part "_DSS_" name, and the others get an ordinary sized type.
 * MapDmoTypeToAdbType reads a column back: it first tries to decode such a name through
 * TryParseUdtType and its helpers, and otherwise looks up the physical type in s_dbtDictionary.
 * Either way it stores a SqlColAttr under "SqlDbType" in the new FieldType's ExtendedProperties.
 * Other helpers turn SQL date and time default values into ADB text, translate member-mode
 * property values, and build FieldType and print attributes from XML field definitions.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;
using System.Globalization;
using System.Text;

using CYRIVO.DataGate.Client.Properties;
using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.Common.Util;

namespace CYRIVO.DataGate.ADO
{
	internal class SqlFileAttr
	{
		public const string MemberModeKey = "CYRIVO_FileOrMember";
		public const string WaitForRecordKey = "CYRIVO_WaitForRecord";
		public const string MaxMembersKey = "CYRIVO_MaxMembers";

		/// <summary>
		/// SqlDbType has no Numeric member, so an extended value is cast in. This lets "numeric"
		/// stay apart from "decimal" in the switch of MapDmoTypeToAdbType, and being const it can
		/// serve as a case label there.
		/// </summary>
		private const SqlDbType NumericDbType = (SqlDbType)SqlDbType_Extended.Numeric;

		/// <summary>
		/// Lookup is case-insensitive, and both "rowversion" and "timestamp" give Timestamp. Keys
		/// are bare names without a size, so callers must strip a "(n)" suffix first, as
		/// TryMapUdtToAdbType does for "time(0)" and "datetime2(6)".
		/// </summary>
		private static readonly IDictionary<string, SqlDbType> s_dbtDictionary = new Dictionary<string, SqlDbType>(StringComparer.OrdinalIgnoreCase)
		{
			{ "bigint", SqlDbType.BigInt },
			{ "binary", SqlDbType.Binary },
			{ "bit", SqlDbType.Bit },
			{ "char", SqlDbType.Char },
			{ "date", SqlDbType.Date },
			{ "datetime", SqlDbType.DateTime },
			{ "datetime2", SqlDbType.DateTime2 },
			{ "decimal", SqlDbType.Decimal },
			{ "float", SqlDbType.Float },
			{ "int", SqlDbType.Int },
			{ "money", SqlDbType.Money },
			{ "nchar", SqlDbType.NChar },
			{ "numeric", NumericDbType },
			{ "nvarchar", SqlDbType.NVarChar },
			{ "real", SqlDbType.Real },
			{ "rowversion", SqlDbType.Timestamp },
			{ "smallint", SqlDbType.SmallInt },
			{ "smallmoney", SqlDbType.SmallMoney },
			{ "smalldatetime", SqlDbType.SmallDateTime },
			{ "time", SqlDbType.Time },
			{ "timestamp", SqlDbType.Timestamp },
			{ "tinyint", SqlDbType.TinyInt },
			{ "uniqueidentifier", SqlDbType.UniqueIdentifier },
			{ "varbinary", SqlDbType.VarBinary },
			{ "varchar", SqlDbType.VarChar },
		};

		#region Creating SQL type definitions of from !DG ADB file

		/// <summary>
		/// Wraps an unrecognised type name in an INVTYPE error of the SqlServer class that carries
		/// the column index, so the caller can see which column failed.
		/// </summary>
		private static CYRIVO.DataGate.Common.dgException GetUnsupportedTypeException(string DataType, int iColumn)
		{
			string msg = "Unsupported data type '" + DataType + "'\n";
			return new CYRIVO.DataGate.Common.dgException(dgErrorNumber.dgErINVTYPE, iColumn, dgErrorClass.dgEC_SqlServer, msg, "");
		}

		/// <summary>
		/// Builds a "*CYRIVO_DSS_&lt;kind&gt;_&lt;format&gt;" name that TryParseUdtType reads
		/// back. For example, a Time field in the HMS format gives "*CYRIVO_DSS_NEWTIME_HMS" with
		/// physical type "time" and scale 0. A scale of -1 means the type's default.
		/// </summary>
		private static string DateTimeToSqlType(FormatFieldAttr type, out string physicalType, out int scale)
		{
			// The capacity is only a starting size; the builder grows if the format name is
			// longer.
			scale = -1; // meaning the default for the type
			var builder = new StringBuilder("*CYRIVO_DSS_NEWDATE_ISO".Length);

			builder.Append("*CYRIVO_DSS_");
			// Timestamp and every unlisted data type take the default branch and become datetime2
			// with scale 6.
			switch (type.DataType)
			{
				case DataTypes.Date:
					builder.Append("NEWDATE");
					physicalType = "date";
					break;
				case DataTypes.Time:
					builder.Append("NEWTIME");
					scale = 0;
					physicalType = "time";
					break;
				case DataTypes.Timestamp:
				default:
					builder.Append("NEWDT2");
					scale = 6;
					physicalType = "datetime2";
					break;
			}

			builder.Append('_');

			// Enum.GetName returns null only for a value that is not a defined member, and only
			// then does ISO apply. The full member name is written, but the decoder reads only its
			// first two letters, e.g. "HMS" is read back through "HM".
			string dtFormat = Enum.GetName(typeof(DateTimeFormat), type.FieldType.Child.DtFormat);

			if (string.IsNullOrEmpty(dtFormat))
				dtFormat = "ISO";

			builder.Append(dtFormat);

			return builder.ToString();
		}

		/// <summary>
		/// Returns either a sized SQL type, e.g. "varchar(50)", or, for long or out-of-row fields,
		/// a "*CYRIVO_DSS_" name that carries the byte length. vectorLength comes back in
		/// characters.
		/// </summary>
		private static string VectorToSqlType(FormatFieldAttr type, bool bIsVariable, out string physicalType, out int vectorLength)
		{
			var builder = new StringBuilder("[*CYRIVO_DSS_VCHAR_32767]".Length);
			// vectorLength starts as the byte length and is halved below only for Unicode, so a
			// 100-byte Unicode field gives nchar(50) or nvarchar(50).
			vectorLength = type.FieldLength;

			string typeModifier = bIsVariable ? "var" : string.Empty;

			switch (type.DataType)
			{
				case DataTypes.Hex:
					builder.Append(typeModifier + "binary");
					break;
				case DataTypes.Unicode:
					vectorLength = vectorLength / 2;
					builder.Append("n" + typeModifier + "char");
					break;
				case DataTypes.Char:
				default:
					builder.Append(typeModifier + "char");
					break;
			}

			// physicalType keeps the bare name, e.g. "varchar", even when the returned text is
			// later replaced by a "_DSS_" name.
			physicalType = builder.ToString();

			// Fields stored out of row or longer than 8000 bytes are mapped to a *CYRIVO_DSS_ type
			if (!type.FieldType.Child.OutOfRow && type.FieldLength < 8001)
			{
				// Example: a variable Char field of 50 bytes returns "varchar(50)" with
				// vectorLength 50.
				builder.Append(String.Format("({0})", vectorLength));
			}
			else
			{
				// Drops the bare name already in the builder, so the long form starts from
				// scratch.
				builder.Clear();

				builder.Append("*CYRIVO_DSS_");
				builder.Append(bIsVariable ? 'V' : 'F');

				switch (type.DataType)
				{
					case DataTypes.Hex:
						builder.Append("BIN");
						break;
					case DataTypes.Unicode:
						builder.Append("NCHR");
						break;
					case DataTypes.Char:
					default:
						builder.Append("CHAR");
						break;
				}

				builder.Append('_');
				// The suffix is the byte length, not vectorLength, and it is written with
				// invariant digits so that TryGetVecUdtByteLen can parse it back. A variable
				// Unicode field of 10000 bytes gives a name ending in "_VNCHR_10000", while
				// vectorLength comes out as 5000.
				builder.Append(type.FieldLength.ToString(NumberFormatInfo.InvariantInfo));
			}

			return builder.ToString();
		}

		#endregion

		#region Creating ADB field metadata from SQL type information

		#region UDT-based routines

		/// <summary>
		/// Splits a name such as "[*CYRIVO_DSS_VCHAR_10000]" into typeSpec "VCHAR" and fmtSpec
		/// "10000". It requires exactly four '_'-separated parts, so any extra underscore rejects
		/// the name. Both out values are null on failure.
		/// </summary>
		private static bool TryParseUdtType(string typeName, out string typeSpec, out string fmtSpec)
		{
			if (!string.IsNullOrEmpty(typeName))
			{
				// Removes every leading '[' and trailing ']', so both bracketed and plain names
				// are accepted.
				typeName = typeName.TrimStart('[').TrimEnd(']');

				var nameParts = typeName.Split('_');

				if (nameParts.Length == 4 && nameParts[0] == "*CYRIVO" && nameParts[1] == "DSS" &&
					!string.IsNullOrEmpty(nameParts[2]) && !string.IsNullOrEmpty(nameParts[3]))
				{
					typeSpec = nameParts[2];
					fmtSpec = nameParts[3];
					return true;
				}
			}

			typeSpec = fmtSpec = null;
			return false;
		}

		/// <summary>
		/// Checks only the four-part shape; a name such as one with kind "XYZ" passes here even
		/// though TryDecodeUdtType would reject it.
		/// </summary>
		public static bool IsUdtType(string typeName)
		{
			string _, __;
			return TryParseUdtType(typeName, out _, out __);
		}

		/// <summary>
		/// Tries the vector reading first and the date/time reading second. A successful vector
		/// decode reports DateTimeFormat.None, which is how TryMapUdtToAdbType tells the two kinds
		/// apart.
		/// </summary>
		public static bool TryDecodeUdtType(
			string typeName, out DataTypes dgType, out DateTimeFormat dtFmt, out int dgByteLength, out bool dgVarlen, out string fullPhysicalType)
		{
			string typeSpec, fmtSpec;

			if (TryParseUdtType(typeName, out typeSpec, out fmtSpec))
			{
				if (TryDecodeVecUdtComponents(typeSpec, fmtSpec, out dgType, out dgByteLength, out dgVarlen, out fullPhysicalType))
				{
					dtFmt = DateTimeFormat.None;
					return true;
				}

				if (TryDecodeDateTimeUdtComponents(typeSpec, fmtSpec, out dgType, out dtFmt, out fullPhysicalType))
				{
					return true;
				}
			}

			// Every out value is reset here because a helper that failed partway may already have
			// set some of them.
			dgType = DataTypes.NoType; dtFmt = DateTimeFormat.None; dgByteLength = -1; dgVarlen = false; fullPhysicalType = null;
			return false;
		}

		private static bool TryGetVecUdtVarlen(string typeSpec, out bool isVarLen)
		{
			// typeSpec is non-empty whenever TryParseUdtType succeeded, so reading its first
			// character cannot fail. 'V' means variable, 'F' fixed, and any other letter rejects
			// the name.
			char firstChar = typeSpec[0];
			isVarLen = firstChar == 'V';
			return isVarLen || firstChar == 'F';
		}

		private static bool TryGetVecUdtByteLen(string fmtSpec, out int byteLen)
		{
			// NumberStyles.None rejects signs, spaces and separators, and the strict bounds accept
			// only 1 to 32766. "0", "-5" and "32767" all fail.
			return int.TryParse(fmtSpec, NumberStyles.None, NumberFormatInfo.InvariantInfo, out byteLen) && (0 < byteLen && byteLen < short.MaxValue);
		}

		/// <summary>
		/// Substring(1) drops the V/F letter, so "VCHAR" and "FCHAR" both match "CHAR". The
		/// physical type is always the (max) form, whatever the stored length.
		/// </summary>
		private static bool TryGetVecUdtType(string typeSpec, out DataTypes dgType, out string physicalType)
		{
			// *CYRIVO_DSS_*CHAR_n, *CYRIVO_DSS_*NCHR_n and *CYRIVO_DSS_*BIN_n map to the matching (max) types
			switch (typeSpec.Substring(1))
			{
				case "CHAR":
					dgType = DataTypes.Char;
					physicalType = "varchar(max)";
					break;
				case "NCHR":
					dgType = DataTypes.Unicode;
					physicalType = "nvarchar(max)";
					break;
				case "BIN":
					dgType = DataTypes.Hex;
					physicalType = "varbinary(max)";
					break;
				default:
					dgType = DataTypes.NoType; physicalType = string.Empty;
					return false;
			}

			return true;
		}

		private static bool TryDecodeVecUdtComponents(
				string typeSpec, string lenStr, out DataTypes dgType, out int dgByteLength, out bool dgVarlen, out string physicalType)
		{
			// These presets only matter when TryGetVecUdtType fails first, because && then skips
			// the later helpers that would set the values.
			dgVarlen = false; dgByteLength = 0;

			return TryGetVecUdtType(typeSpec, out dgType, out physicalType) && TryGetVecUdtVarlen(typeSpec, out dgVarlen) && TryGetVecUdtByteLen(lenStr, out dgByteLength);
		}

		/// <summary>
		/// "DATE" and "TIME" both map to datetime. The NEW kinds give the same types that
		/// DateTimeToSqlType writes, with time at scale 0 and datetime2 at scale 6.
		/// </summary>
		private static bool TryGetDtUdtType(string typeSpec, out DataTypes dgType, out string physicalType)
		{
			switch (typeSpec)
			{
				case "DATE":
					dgType = DataTypes.Date; physicalType = "datetime";
					break;
				case "TIME":
					dgType = DataTypes.Time; physicalType = "datetime";
					break;
				case "NEWDATE":
					dgType = DataTypes.Date; physicalType = "date";
					break;
				case "NEWTIME":
					dgType = DataTypes.Time; physicalType = "time(0)";
					break;
				case "NEWDT2":
					dgType = DataTypes.Timestamp; physicalType = "datetime2(6)";
					break;
				default:
					dgType = DataTypes.NoType; physicalType = string.Empty;
					return false;
			}

			return true;
		}

		/// <summary>
		/// The keys are the first two letters of each DateTimeFormat name, matched
		/// case-sensitively, e.g. "JUL" is found through "JU".
		/// </summary>
		private static readonly IDictionary<string, DateTimeFormat> s_dtfDictionary = new Dictionary<string, DateTimeFormat>(StringComparer.Ordinal)
		{
			{ "IS", DateTimeFormat.ISO },
			{ "US", DateTimeFormat.USA },
			{ "EU", DateTimeFormat.EUR },
			{ "JI", DateTimeFormat.JIS },
			{ "YM", DateTimeFormat.YMD },
			{ "MD", DateTimeFormat.MDY },
			{ "DM", DateTimeFormat.DMY },
			{ "JU", DateTimeFormat.JUL },
			{ "HM", DateTimeFormat.HMS }
		};

		private static bool TryDecodeDateTimeUdtComponents(
				string typeSpec, string fmtSpec, out DataTypes dgType, out DateTimeFormat format, out string physicalType)
		{
			format = DateTimeFormat.None;

			// The format part is looked up only when the kind matched, since && stops at the first
			// failure.
			return TryGetDtUdtType(typeSpec, out dgType, out physicalType) && s_dtfDictionary.TryGetValue(fmtSpec.Substring(0, 2), out format);
		}

		/// <summary>
		/// The return value is the full type text, while physicalType is the bare name. length,
		/// precision and scale stay 0 unless the chosen branch sets them. FieldUsage is nullable,
		/// so a null usage makes the lifted &amp; comparison false and the field counts as fixed
		/// length.
		/// </summary>
		public static string MapAdbTypeToDmoType(FormatField fieldDef, out string physicalType, out int length, out int precision, out int scale)
		{
			length = 0; precision = 0; scale = 0;

			bool bIsVariable = ((fieldDef.FieldUsage & FieldUsages.VARLEN) == FieldUsages.VARLEN);
			FormatFieldType type = fieldDef.FieldAttr.FieldType;

			switch (type.DataType)
			{
				case DataTypes.Hex:
					// An 8 byte input-only Hex field is the D/G generic Rowversion type; other Hex fields map like Char.
					if (fieldDef.FieldUsage.HasValue && !fieldDef.FieldUsage.Value.HasFlag(FieldUsages.OUTPUT) && 
						fieldDef.FieldUsage.Value.HasFlag(FieldUsages.INPUT) && 
						fieldDef.FieldAttr.FieldLength == 8)
					{
						// MapDmoTypeToAdbType reads "rowversion" back as Timestamp and turns it
						// into an 8-byte Hex field, so this case survives the round trip.
						return (physicalType = "rowversion");
					}
					return VectorToSqlType(fieldDef.FieldAttr, bIsVariable, out physicalType, out length);

				case DataTypes.Char:
				case DataTypes.Unicode:
					return VectorToSqlType(fieldDef.FieldAttr, bIsVariable, out physicalType, out length);

				case DataTypes.Boolean:
					return (physicalType = "bit");

				case DataTypes.Packed:
					// Packed maps to decimal and Zoned and Binary to numeric. On the way back
					// decimal becomes Packed and numeric becomes Zoned, so a Binary field returns
					// as Zoned.
					physicalType = "decimal";
					precision = type.Child.Precision; scale = type.Child.Scale;
					return string.Format("decimal({0},{1})", precision, scale);

				case DataTypes.Zoned:
				case DataTypes.Binary:
					physicalType = "numeric";
					precision = type.Child.Precision; scale = type.Child.Scale;
					return string.Format("numeric({0},{1})", precision, scale);

				case DataTypes.Float:
					// A length of 4 gives real and every other length float. For Integer below, 2
					// gives smallint and every other length int.
					return (physicalType = fieldDef.Length == 4 ? "real" : "float");

				case DataTypes.Integer:
					return (physicalType = fieldDef.Length == 2 ? "smallint" : "int");

				case DataTypes.Date:
				case DataTypes.Time:
				case DataTypes.Timestamp:
					// scale comes back as -1 for date, 0 for time and 6 for datetime2.
					return DateTimeToSqlType(fieldDef.FieldAttr, out physicalType, out scale);

				case DataTypes.DBCS:
					physicalType = bIsVariable ? "nvarchar" : "nchar";
					// length starts as the byte count and is converted to characters only for the
					// two formats below. For 22 bytes, Only gives 10 and Graphic gives 11; any
					// other format keeps 22.
					length = fieldDef.Length;

					switch (type.Child.DbcsFormat)
					{
						case DbcsFormat.Only: length = length / 2 - 1; break;
						case DbcsFormat.Graphic: length = length / 2; break;
					}

					return string.Format("{0}({1})", physicalType, length);

				default:
					throw new dgException(dgErrorNumber.dgEaBADFRMT);
			}
		}

		/// <summary>
		/// Returns false when the name is not a "*CYRIVO_DSS_" name, so the caller can fall back
		/// to the physical type. It throws if the decoded kind has no field type.
		/// </summary>
		private static bool TryMapUdtToAdbType(
				string udtType, int iCol, string colName, bool isNullable, int prec, int scale, out FieldType ft, out bool isVarlen, out bool isLargeValueType)
		{
			ft = null; isVarlen = isLargeValueType = false;

			DataTypes dgType; DateTimeFormat dtFmt; int dgByteLength; string sqlTypeSpec;

			if (!TryDecodeUdtType(udtType, out dgType, out dtFmt, out dgByteLength, out isVarlen, out sqlTypeSpec))
			{
				return false;
			}

			// An invalid placeholder; each branch below that builds a field type also sets a real
			// value.
			SqlDbType dest = (SqlDbType) (-1);

			// A None format means TryDecodeUdtType took the vector reading.
			if (dtFmt != DateTimeFormat.None)
			{
				// Strips a size such as "(6)" so the bare name, e.g. "datetime2", can be found in
				// s_dbtDictionary.
				if (ClrStringHelpers.ContainsOrdinal(sqlTypeSpec, '('))
					sqlTypeSpec = sqlTypeSpec.Substring(0, ClrStringHelpers.IndexOfOrdinal(sqlTypeSpec, '('));

				dest = s_dbtDictionary[sqlTypeSpec];

				switch (dgType)
				{
					case DataTypes.Date: ft = FieldType.NewDate(dtFmt); break;
					case DataTypes.Time: ft = FieldType.NewTime(dtFmt); break;
					// A timestamp is built without the decoded format; only dates and times keep
					// it.
					case DataTypes.Timestamp: ft = FieldType.NewTimestamp(); break;
				}
			}
			else
			{
				// Names of the vector kind are always reported as large value types.
				isLargeValueType = true;

				// The decoded byte length is passed unchanged to NewChar, NewUnicode and NewHex.
				int charLen = dgByteLength;

				switch (dgType)
				{
					case DataTypes.Char: ft = FieldType.NewChar(charLen); dest = SqlDbType.VarChar; break;
					case DataTypes.Unicode: ft = FieldType.NewUnicode(charLen); dest = SqlDbType.NVarChar; break;
					case DataTypes.Hex: ft = FieldType.NewHex(charLen); dest = SqlDbType.VarBinary; break;
				}
			}

			if (ft == null) { throw GetUnsupportedTypeException(udtType, iCol); }

			// prec and scale are the column's own values and are passed through unchanged.
			ft.ExtendedProperties["SqlDbType"] = SqlColAttr.FromFieldType(ft, colName, dest, isNullable, isLargeValueType, prec, scale);

			return true;
		}

		public static void MapDmoTypeToAdbType(
			string ColName, string sqlTypeName, string physicalTypeName, short byteLength, short Digits, int Decimals,
			int iColumn, bool isNullable, out FieldType ft, out bool IsVariableLength, out bool isLargeDataType)
		{
			// sqlTypeName is tried first as a four-part name. Only when it is not one does
			// physicalTypeName decide the mapping below.
			if (TryMapUdtToAdbType(sqlTypeName, iColumn, ColName, isNullable, Digits, Decimals, out ft, out IsVariableLength, out isLargeDataType))
			{
				return;
			}

			SqlDbType dest;

			try
			{
				// A missing key becomes the INVTYPE error that carries the column index, instead
				// of a KeyNotFoundException.
				dest = s_dbtDictionary[physicalTypeName];
			}
			catch (KeyNotFoundException)
			{
				throw GetUnsupportedTypeException(physicalTypeName, iColumn);
			}

			switch (dest)
			{
				case SqlDbType.Bit:
					// bit becomes a Boolean with a byte length of 2.
					ft = new FieldType { DataType = DataTypes.Boolean, ByteLength = 2 };
					break;

				case SqlDbType.Char:
				case SqlDbType.VarChar:
					ft = FieldType.NewChar(byteLength);
					break;

				case SqlDbType.NChar:
				case SqlDbType.NVarChar:
					ft = FieldType.NewUnicode(byteLength);
					break;

				case SqlDbType.Float:
				case SqlDbType.Real:
					// SQL Server stores float(1) to float(24) in 4 bytes. So real or fewer than 25
					// digits gives a 4-byte float; float(53) gives 8 bytes.
					byteLength = (short)(dest == SqlDbType.Real || Digits < 25 ? 4 : 8);
					ft = FieldType.NewFloat(byteLength);
					break;

				case SqlDbType.Binary:
				case SqlDbType.VarBinary:
					ft = FieldType.NewHex(byteLength);
					break;

				case SqlDbType.UniqueIdentifier:
					// uniqueidentifier is kept as 16 raw bytes of Hex, and rowversion/timestamp
					// below as 8.
					ft = FieldType.NewHex(16);
					break;

				case SqlDbType.Timestamp:
					ft = FieldType.NewHex(8);
					break;

				case SqlDbType.Int:
					ft = FieldType.NewInteger(4);
					break;

				case SqlDbType.SmallInt:
				case SqlDbType.TinyInt:
					// tinyint is widened to the same 2-byte integer as smallint.
					ft = FieldType.NewInteger(2);
					break;

				case SqlDbType.DateTime:
				case SqlDbType.SmallDateTime:
				case SqlDbType.DateTime2:
					// All three date-and-time kinds become an ISO timestamp, whatever their
					// precision.
					ft = FieldType.NewTimestamp();
					ft.DateTime = DateTimeFormat.ISO;
					break;

				case SqlDbType.Decimal:
					ft = FieldType.NewPacked(Digits, Decimals);
					break;

				case SqlDbType.BigInt:
					// 19 digits cover the bigint range. money keeps 4 decimals in 19 digits, and
					// smallmoney keeps 4 in 9.
					ft = FieldType.NewZoned(19, 0);
					break;

				case SqlDbType.Money:
					ft = FieldType.NewZoned(19, 4);
					break;

				case NumericDbType:
					ft = FieldType.NewZoned(Digits, Decimals);
					break;

				case SqlDbType.SmallMoney:
					ft = FieldType.NewZoned(9, 4);
					break;
				
				case SqlDbType.Time:
					ft = FieldType.NewTime(DateTimeFormat.ISO);
					break;

				case SqlDbType.Date:
					ft = FieldType.NewDate(DateTimeFormat.ISO);
					break;

				default:
					throw GetUnsupportedTypeException(physicalTypeName, iColumn);
			}

			// Columns on this path are never marked large value types; only the four-part names
			// set that flag.
			ft.ExtendedProperties["SqlDbType"] = SqlColAttr.FromFieldType(ft, ColName, dest, isNullable, false, Digits, Decimals);

			// Only varchar, nvarchar and varbinary count as variable length. The default case
			// throws, so this is reached only with ft set.
			IsVariableLength = (dest == SqlDbType.VarChar || dest == SqlDbType.NVarChar || dest == SqlDbType.VarBinary);
		}
		#endregion

		/// <summary>
		/// Parses a SQL default value as a time of day and formats it for the ADB time format. For
		/// "datetime" the date part is discarded, so only TimeOfDay is kept.
		/// </summary>
		public static string AdjustTimeToAdbValue(string columnName, string value, DateTimeFormat format, string sqlType, out TimeSpan time)
		{
			try
			{
				if (sqlType == "datetime")
				{
					var dt = SqlDateTime.Parse(value).Value;
					time = dt.TimeOfDay;
				}
				else if (sqlType == "time") // new in Katmai
				{
					string[] components = { "hh':'mm':'ss", "hh':'mm':'ss'.'FFFFFFF" };

					// The F specifiers make the fraction optional, so "13:45:30" and "13:45:30.5"
					// both parse, with up to seven fraction digits.
					time = TimeSpan.ParseExact(value, components, CultureInfo.InvariantCulture);
				}
				else
				{
					// An unknown sqlType raises ArgumentException, which the SystemException
					// handler below also reports as invalid date/time data.
					throw new ArgumentException("sqlType");
				}
			}
			catch (SystemException s)
			{
				// Format, overflow and SqlDateTime errors all become INVDATETIMEDATA with the
				// original exception kept as the inner one.
				var msg = string.Format(MiscMessages.Culture, MiscMessages.SqlFileAttr_InvDtColDfltFmt, value, columnName);
				throw new dgException(dgErrorNumber.dgEaINVDATETIMEDATA, 0, dgErrorClass.dgEC_Compiler, msg, string.Empty, s);
			}

			return new SqlTimeConverter(format).ConvertTo(time, typeof(string)) as string;
		}

		public static string AdjustDateToAdbValue(string columnName, string value, DataTypes fieldType, DateTimeFormat format, string sqlType)
		{
			// Only Date and Timestamp fields are handled; any other field type throws
			// ArgumentException.
			switch (fieldType)
			{
				case DataTypes.Date:
				case DataTypes.Timestamp:
					DateTime dt, low, high;

					if (sqlType == "datetime2" || sqlType == "date")
					{
						string yyyyMMdd = value;

						// For timestamp values of ten or more characters only the first ten, the
						// yyyy-MM-dd part, go to the ISO date converter.
						if (fieldType == DataTypes.Timestamp && value.Length > 9) yyyyMMdd = value.Substring(0, 10);

						dt = (DateTime)DgDateTimeConverter.Create(DataTypes.Date, DateTimeFormat.ISO).ConvertFrom(yyyyMMdd);
					}
					else if (sqlType == "datetime" || sqlType == "smalldatetime")
					{
						try
						{
							// Only SqlTypeException is converted here; other exceptions from the
							// parse pass through unchanged.
							dt = SqlDateTime.Parse(value).Value;
						}
						catch (SqlTypeException s)
						{
							var msg = string.Format(MiscMessages.Culture, MiscMessages.SqlFileAttr_InvDtColDfltFmt, value, columnName);
							throw new dgException(dgErrorNumber.dgEaINVDATETIMEDATA, 0, dgErrorClass.dgEC_Compiler, msg, string.Empty, s);
						}
					}
					else
					{
						throw new dgException(dgErrorNumber.dgErINVTYPE, 0, dgErrorClass.dgEC_Repository, sqlType, string.Empty);
					}

					// The time of a longer timestamp is read by fixed offsets after position 11.
					// Separators are not checked and any missing part stays 0. For "hh:mm:ss.123",
					// the fraction 123 is padded to 123000 microseconds.
					if (fieldType == DataTypes.Timestamp && value.Length > 10)
					{
						string hhmmssffffff = value.Substring(11);

						int hh = 0;
						// NumberStyles.None rejects signs and spaces, so a non-digit pair throws
						// FormatException from uint.Parse.
						if (hhmmssffffff.Length > 1) hh = (int)uint.Parse(hhmmssffffff.Substring(0, 2), NumberStyles.None, CultureInfo.InvariantCulture);

						int mm = 0;
						if (hhmmssffffff.Length > 4) mm = (int)uint.Parse(hhmmssffffff.Substring(3, 2), NumberStyles.None, CultureInfo.InvariantCulture);

						int ss = 0;
						if (hhmmssffffff.Length > 7) ss = (int)uint.Parse(hhmmssffffff.Substring(6, 2), NumberStyles.None, CultureInfo.InvariantCulture);

						int t_six = 0;
						// if we get a mal-formed time, throw the exception

						if (hhmmssffffff.Length > 9)
						{
							// At most six fraction digits are read, and any beyond the sixth are
							// ignored.
							int digits = Math.Min(6, hhmmssffffff.Length - 9);
							t_six = (int)uint.Parse(hhmmssffffff.Substring(9, digits), NumberStyles.None, CultureInfo.InvariantCulture);
							for (int i = digits; i < 6; i++ ) t_six *= 10;
						}

						if (hh > 23 || mm > 59 || ss > 59)
						{
							var msg = string.Format(MiscMessages.Culture, MiscMessages.SqlFileAttr_InvDtColDfltFmt, value, columnName);
							throw new dgException(dgErrorNumber.dgEaINVDATETIMEDATA, 0, dgErrorClass.dgEC_Compiler, msg, string.Empty);
						}

						// This rebuilds dt from its date part only, replacing any time that
						// SqlDateTime.Parse found. A tick is 100 ns, so microseconds times 10
						// gives ticks.
						dt = new DateTime(dt.Year, dt.Month, dt.Day, hh, mm, ss).AddTicks(t_six * 10);
					}

					if (sqlType == "datetime")
					{
						// The bounds passed to the converter follow the column type: the
						// SqlDateTime range, smalldatetime's minute-precision range, or the full
						// DateTime range for date and datetime2.
						low = SqlDateTime.MinValue.Value; high = SqlDateTime.MaxValue.Value;
					}
					else if (sqlType == "smalldatetime")
					{
						low = new DateTime(1900, 1, 1); high = new DateTime(2079, 6, 6, 23, 59, 0);
					}
					else
					{
						low = DateTime.MinValue; high = DateTime.MaxValue;
					}

					return DgDateTimeConverter.Create(fieldType, format, high, low).ConvertTo(dt, typeof(string)) as string;

				default:
					throw new ArgumentException("fieldType");
			}
		}

		public static SqlMemberMode GetMemberMode(string mode)
		{
			// Anything other than "*FILE" or "*BOTH", including null, gives the old single-member
			// mode.
			switch (mode)
			{
				case "*FILE": return SqlMemberMode.MultiMember;
				case "*BOTH": return SqlMemberMode.SingleMember;
				default: return SqlMemberMode.OldSingleMember; // Old style *TABLE
			}
		}

		public static string GetPropVal(SqlMemberMode mode)
		{
			switch (mode)
			{
				case SqlMemberMode.SingleMember: return "*BOTH";
				case SqlMemberMode.MultiMember: return "*FILE";
			}

			// OldSingleMember gives an empty string, which GetMemberMode maps back to
			// OldSingleMember, so all three modes survive the round trip.
			return string.Empty;
		}

		#endregion

		#region Create Table support (from .NET DGSS to SQL)
		private static byte[] ToUtf8Bytes(string value)
		{
			var chars = value.ToCharArray();
			var encoder = Encoding.UTF8.GetEncoder();
			// flush: true makes the count and the encode each finish the whole string, so the
			// array is sized exactly for the bytes written.
			var result = new byte[encoder.GetByteCount(chars, 0, chars.Length, flush: true)];
			encoder.GetBytes(chars, 0, chars.Length, result, 0, flush: true);
			return result;
		}

		/// <summary>
		/// printAttr stays null except for Print fields. Unicode is sized from dbLength and the
		/// other sized types from fieldLength.
		/// </summary>
		internal static FieldType FromXml(FieldAttr fieldAttr, FormatFieldTypeChild fieldTypeDef, out PrintFieldAttr printAttr)
		{
			printAttr = null;

			FieldType ft;
			switch (fieldTypeDef.FieldType)
			{
				case DataTypes.DBCS:
					ft = FieldType.NewDBCS(fieldAttr.fieldLength, fieldTypeDef.DbcsFormat);
					break;

				case DataTypes.Unicode:
					ft = FieldType.NewUnicode(fieldAttr.dbLength);
					break;

				case DataTypes.Packed:
					ft = FieldType.NewPacked(fieldTypeDef.Precision, fieldTypeDef.Scale);
					// Packed and Zoned also reset zpNumericFormat on the fieldAttr passed in, so
					// the caller's attribute changes too.
					fieldAttr.zpNumericFormat = DecNumZPRep.Default;
					break;

				case DataTypes.Zoned:
					ft = FieldType.NewZoned(fieldTypeDef.Precision, fieldTypeDef.Scale);
					fieldAttr.zpNumericFormat = DecNumZPRep.Default;
					break;

				case DataTypes.Binary:
					ft = FieldType.NewBinary(fieldTypeDef.Precision, fieldTypeDef.Scale);
					break;

				case DataTypes.Date:
					ft = FieldType.NewDate(fieldTypeDef.DtFormat);
					break;

				case DataTypes.Time:
					ft = FieldType.NewTime(fieldTypeDef.DtFormat);
					break;

				case DataTypes.Timestamp:
					ft = FieldType.NewTimestamp();
					break;

				case DataTypes.Float:
					ft = FieldType.NewFloat(fieldAttr.fieldLength);
					break;

				case DataTypes.Integer:
					ft = FieldType.NewInteger(fieldAttr.fieldLength);
					break;

				case DataTypes.Hex:
					ft = FieldType.NewHex(fieldAttr.fieldLength);
					break;

				case DataTypes.Char:
					ft = FieldType.NewChar(fieldAttr.fieldLength);
					break;

				case DataTypes.Print:
					printAttr = new PrintFieldAttr();

					if (fieldTypeDef.PrintData.IsNull)
					{
						printAttr.FieldType = new FieldType();
					}
					else
					{
						PrintFieldAttr nestedAttr;
						// The nested print field is built from the same fieldAttr. Its own print
						// attributes are discarded, and only its FieldType is kept.
						printAttr.FieldType = FromXml(fieldAttr, fieldTypeDef.PrintData.FieldType.Child, out nestedAttr);
					}

					printAttr.Rectangle = fieldTypeDef.RectangleDef.Rectangle;
					printAttr.ApxLibType = fieldTypeDef.ClassInfo.LibraryType;

					// Library types below HostDotNet store the GUID bytes, and Guid.Parse throws if
					// ClsidOrType is not a GUID. HostDotNet and above store the text as UTF-8.
					if (printAttr.ApxLibType < ApxLibraryTypes.HostDotNet)
					{
						printAttr.ApxClassID = Guid.Parse(fieldTypeDef.ClassInfo.ClsidOrType).ToByteArray();
					}
					else
					{
						printAttr.ApxClassID = ToUtf8Bytes(fieldTypeDef.ClassInfo.ClsidOrType);
					}

					printAttr.LibName = fieldTypeDef.ClassInfo.LibName;
					// The encoded property text is stored as UTF-8 bytes, unchanged.
					printAttr.PropData = ToUtf8Bytes(fieldTypeDef.ClassInfo.EncodedPropData);
					// The returned type only marks the field as Print; the details travel in
					// printAttr.
					ft = new FieldType { DataType = DataTypes.Print };
					break;

				default:
					// Unlisted types get a FieldType that carries just the data type, with no
					// length or precision.
					ft = new FieldType { DataType = fieldTypeDef.FieldType };
					break;
			}

			return ft;
		}
		#endregion
	}
}
