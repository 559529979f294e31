using System;
using System.Data;
using System.Text;
using System.Collections;
using System.Collections.Specialized;

using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.SqlServer {
	/// <summary>
	/// Describes an SQL Server table as a DataGate file.
	/// </summary>
	internal class SqlFileAttr {
		// Proper capitalization doesn't matter, but I used it so the enums look like the Sql ones initially
		private enum SqlTypeHash {
			ssDT_Binary = 645,
			ssDT_BigInt = 637,
			ssDT_Bit = 319,
			ssDT_Char = 414,
			ssDT_DateTime = 845,
			ssDT_Decimal = 719,
			ssDT_Float = 534,
			ssDT_Int = 331,
			ssDT_Money = 552,
			ssDT_NChar = 524,
			ssDT_Numeric = 755,
			ssDT_NVarChar = 853,
			ssDT_Real = 420,
			ssDT_SmallDateTime = 1382,
			ssDT_SmallInt = 868,
			ssDT_SmallMoney = 1089,
			ssDT_TinyInt = 783,
			ssDT_Timestamp = 980,
			ssDT_UniqueIdentifier = 1722,
			ssDT_VarBinary = 974,
			ssDT_VarChar = 743,
		}

		private static void mapDmoTypeToAdbType(FieldType Type, ref bool IsVariableLength, string DataType, short Length, short Digits, int Decimals, int iColumn) {
			int iHash = 0;

			foreach (char c in DataType) {
				iHash += c;
			}

			// Enums make this more readable
			switch ((SqlTypeHash)iHash) {
				case SqlTypeHash.ssDT_Bit:
					Type.type = DataTypes.Boolean;
					Type.byteLength = 2;       // Make it consistent with all other booleans
					break;
				case SqlTypeHash.ssDT_Char:
				case SqlTypeHash.ssDT_VarChar:
					Type.type = DataTypes.Char;
					Type.byteLength = Length;
					break;
				case SqlTypeHash.ssDT_NChar:
				case SqlTypeHash.ssDT_NVarChar:
					Type.type = DataTypes.Unicode;
					Type.byteLength = (short)(Length * 2);
					break;
				case SqlTypeHash.ssDT_Real:
				case SqlTypeHash.ssDT_Float:
					Type.type = DataTypes.Float;
					Type.byteLength = Length;
					break;
				case SqlTypeHash.ssDT_Binary:
				case SqlTypeHash.ssDT_VarBinary:
				case SqlTypeHash.ssDT_Timestamp:
				case SqlTypeHash.ssDT_UniqueIdentifier:
					Type.type = DataTypes.Hex;
					Type.byteLength = Length;
					break;
				case SqlTypeHash.ssDT_Int:
				case SqlTypeHash.ssDT_SmallInt:
					Type.type = DataTypes.Integer;
					Type.byteLength = Length;
					break;
				case SqlTypeHash.ssDT_TinyInt:
					Type.type = DataTypes.Integer;
					Type.byteLength = 2;
					break;
				case SqlTypeHash.ssDT_DateTime:
				case SqlTypeHash.ssDT_SmallDateTime:
					Type.type = DataTypes.Timestamp;
					Type.dateTime = DateTimeFormat.ISO;
					Type.byteLength = 26;
					break;
				case SqlTypeHash.ssDT_Decimal:
					Type.type = DataTypes.Packed;
					Type.precision = Digits;
					Type.scale = Decimals;
					Type.byteLength = (short)((Digits + 2) / 2);
					break;
				case SqlTypeHash.ssDT_BigInt:
					Type.type = DataTypes.Zoned;
					Type.precision = 19;
					Type.scale = 0;
					Type.byteLength = 19;
					break;
				case SqlTypeHash.ssDT_Money:         // Two fields in sql. Here is one
					Type.type = DataTypes.Zoned;
					Type.precision = 19;
					Type.scale = 4;
					Type.byteLength = 19;
					break;
				case SqlTypeHash.ssDT_Numeric:
					Type.type = DataTypes.Zoned;
					Type.precision = Digits;
					Type.scale = Decimals;
					Type.byteLength = Digits;
					break;
				case SqlTypeHash.ssDT_SmallMoney:          // 2nd Money data type
					Type.type = DataTypes.Zoned;
					Type.precision = 9;
					Type.scale = 4;
					Type.byteLength = 9;
					break;
				// Many types are not supported. See: http://msdn.microsoft.com/library/default.asp?url=/library/en-us/adonet/html/76b10903-658c-44b7-bead-2c69bbda89c5.asp
				default:
					string ErrorText = string.Format("Unsupported data type '{0}'\n", DataType);
					throw new dgException(dgErrorNumber.dgErINVTYPE, iColumn, dgErrorClass.dgEC_SqlServer, ErrorText, "");
			}
			switch ((SqlTypeHash)iHash) {
				case SqlTypeHash.ssDT_VarChar:
				case SqlTypeHash.ssDT_NVarChar:
				case SqlTypeHash.ssDT_VarBinary:
					IsVariableLength = true;
					break;
				default:
					IsVariableLength = false;
					break;
			}
			
		}

		public static FileAttr GetFileAttr(string tableName, IDbConnection cxn) {
			StringBuilder Table, File;

			PathUtil.SplitName(tableName, out Table, out File);

			FileAttr FileAttrs = new FileAttr();

			cxn.ChangeDatabase(PathUtil.TrimSeparators(Table.ToString()));

			using (IDbCommand qry = cxn.CreateCommand()) {
			qry.CommandText = "sp_CYRIVO_GetNetAttr";
			qry.CommandType = CommandType.StoredProcedure;

			IDataParameter parm = qry.CreateParameter();
			parm.ParameterName = "@FileName";
			parm.DbType = DbType.String;
			parm.Direction = ParameterDirection.Input;
			parm.Value = File.ToString();
			qry.Parameters.Add(parm);

			using (IDataReader rs = qry.ExecuteReader()) {

			if (!rs.Read())
				throw new dgException(dgErrorNumber.dgEqEXECUTION);

			FileAttrs.fileType = (1 == rs.GetInt32(0)) ? AdgSubTypes.Physical : AdgSubTypes.SqlLogical;
			FileAttrs.aFormatAttrs = new FormatAttr[1];
			FileAttrs.aFormatProps = new FormatProp[1];

			// Second result set returned by the stored procedure is the record format
			rs.NextResult();

			int iColumn = 0;
			bool IsVariableLength = false;
			FieldUsages usage = FieldUsages.BOTH;   // Just in case a length is 0

			// Create the format and field attrs for this file
			FormatAttr format = new FormatAttr();
			format.name = 'R' + File.ToString();     // We don't have an record format name - typically 4 chars
			format.aPrintFields = new PrintFieldAttr[0];         // No printing from an SqlLogicalFile
			ArrayList fields = new ArrayList();
			ArrayList statusFields = new ArrayList();
			ArrayList varLenFields = new ArrayList();

			// Loop through the record fields describing them as DataGate column types
			while (rs.Read()) {
				FieldAttr field = new FieldAttr();
				field.fieldType = new FieldType();
				usage = FieldUsages.BOTH;
				IsVariableLength = false;
				
				// Get the SQL data type and other variables
				field.name = rs.GetString(0);
				string SqlType = rs.GetString(1);
				if (18 == SqlType.Length && "*CYRIVO_DSS_" == SqlType.Substring(0, 10)) {
					// Date or time column; the type name carries the format
					field.fieldType.type = ("DATE" == SqlType.Substring(10, 4)) ? DataTypes.Date : DataTypes.Time;
					switch (SqlType.Substring(15, 2)) {
						case "US":
							field.fieldType.dateTime = DateTimeFormat.USA;
							break;
						case "EU":
							field.fieldType.dateTime = DateTimeFormat.EUR;
							break;
						case "JI":
							field.fieldType.dateTime = DateTimeFormat.JIS;
							break;
						case "YM":
							field.fieldType.dateTime = DateTimeFormat.YMD;
							break;
						case "MD":
							field.fieldType.dateTime = DateTimeFormat.MDY;
							break;
						case "DM":
							field.fieldType.dateTime = DateTimeFormat.DMY;
							break;
						case "JU":
							field.fieldType.dateTime = DateTimeFormat.JUL;
							break;
						case "HM":
							field.fieldType.dateTime = DateTimeFormat.HMS;
							break;
						default:
							field.fieldType.dateTime = DateTimeFormat.ISO;
							break;
					}
				} else {
					string DataType = rs.GetString(2);     // For better mapping - See mapDmoTypeToAdbType()
					short Length = rs.GetInt16(3);
					short digits = rs.IsDBNull(4) ? (short)0 : rs.GetInt16(4);
					int decimals = rs.IsDBNull(5) ? 0 : rs.GetInt32(5);
					if ("nchar" == SqlType || "nvarchar" == SqlType)  // With Unicode you need to half the length to make it >>free
						Length /= 2;
					
					try {
						// Adjust fields setting data tyep, variable length flag and WIP for timestamp
						mapDmoTypeToAdbType(field.fieldType, ref IsVariableLength, DataType, Length, digits, decimals, iColumn);
					} catch (dgException ex) {
						if (2 == iColumn) {	// Have a look at the first two fields.  CYRIVOPrintFile and Attributes which identify it as an EDD file
							FieldAttr firstField = fields[0] as FieldAttr;
							FieldAttr secondField = fields[1] as FieldAttr;

							if ("CyrivoPrintFile" == firstField.name && DataTypes.Integer == firstField.fieldType.type && 4 == firstField.fieldType.byteLength &&
								"Attributes" == secondField.name && DataTypes.Hex == secondField.fieldType.type && 256 == secondField.fieldType.byteLength &&
								"FileDef" == field.name) // and the third field is FileDef
									throw new dgException(dgErrorNumber.dgEPRINT);
						}

						throw ex;		// It was invalid type so rethrow it
					}
					DataType = DataType.ToLower();
					if ("timestamp" == DataType) {
						usage = FieldUsages.INPUT;
					}
				}

				byte flags = rs.IsDBNull(6) ? (byte)0 : rs.GetByte(6);
				if (0 != (flags & (byte)128)) {			// the is computed column bit is set
					usage = FieldUsages.INPUT;			// So it really is input only
				}
				if (IsVariableLength)
					usage |= FieldUsages.VARLEN;
				if (0 != (flags & 8))					// the is Nullable column bit is set
					usage |= FieldUsages.NULLS;

				DecNumZPRep numZP = null;
				if ((field.fieldType.type == DataTypes.Packed) ||
					(field.fieldType.type == DataTypes.Zoned))
					numZP = (DecNumZPRep)DecimalConverterUtil.DefaultZPRep;
				field.zpNumericFormat = numZP;

				// Finish off the preparation of this field
				field.valOffset = format.lFullRecord;
				field.fieldUsage = new BitVector32((int)usage);

				fields.Add(field);
				if (field.fieldUsage[8])
					statusFields.Add(field);
				if (field.fieldUsage[16])
					varLenFields.Add(field);

				format.lFullRecord += field.fieldType.byteLength;
				++iColumn;
			}
			format.lRecordData = format.lFullRecord;
			FieldRefs record = new FieldRefs();
			record.aFields = fields.ToArray(typeof(FieldAttr)) as FieldAttr[];
			record.aStatusFields = statusFields.ToArray(typeof(FieldAttr)) as FieldAttr[];
			record.aVarlenFields = varLenFields.ToArray(typeof(FieldAttr)) as FieldAttr[];
			format.record = record;
			format.formatID = FormatSHA.GetFormatID(format);

			FileAttrs.aFormatAttrs = new FormatAttr[1];
			FileAttrs.aFormatAttrs[0] = format;
			FileAttrs.cMaxFields = iColumn;
			FileAttrs.cMaxRecStatusFields = record.aStatusFields.Length;
			FileAttrs.cMaxRecVarlenFields = record.aVarlenFields.Length;
			FileAttrs.lMaxFullRecord = format.lFullRecord;
			FileAttrs.lMaxRecordData = format.lRecordData;

			// Third result set returned by the stored procedure is information about keys
			bool gotfirstKey = rs.NextResult();
			if (!gotfirstKey)
				throw new dgException(dgErrorNumber.dgEqEXECUTION);

			iColumn = 0;

			// Create a field ref describing the key
			ArrayList keyRefs = new ArrayList(fields.Count);
			fields.Clear();
			statusFields.Clear();
			varLenFields.Clear();
			while (rs.Read()) {
				FieldAttr field = format.GetFieldAttr(rs.GetString(0), false);

				if (null == field)
					throw new dgException(dgErrorNumber.dgEqEXECUTION);

				format.lFullKey += field.fieldType.ByteLength;
				fields.Add(field);
				if (field.fieldUsage[8])
					statusFields.Add(field);
				if (field.fieldUsage[16])
					varLenFields.Add(field);
				keyRefs.Add(rs.GetInt32(1) == 0 ? KeyUsages.ASCEND : KeyUsages.DESCEND);

				++iColumn;
			}
			FieldRefs key = new FieldRefs();
			key.aFields = fields.ToArray(typeof(FieldAttr)) as FieldAttr[];
			key.aStatusFields = statusFields.ToArray(typeof(FieldAttr)) as FieldAttr[];
			key.aVarlenFields = varLenFields.ToArray(typeof(FieldAttr)) as FieldAttr[];

			format.key = key;
			format.aKeyUsages = keyRefs.ToArray(typeof(KeyUsages)) as KeyUsages[];

			format.lKey = format.lFullKey;

			FileAttrs.lMaxFullKey = format.lFullKey;
			FileAttrs.lMaxKeyData = format.lKey;
			FileAttrs.lCommonKey = FileAttrs.lMaxKeyData;
			FileAttrs.cMaxKeyStatusFields = key.aStatusFields.Length;
			FileAttrs.cMaxKeyVarlenFields = key.aVarlenFields.Length;

			return FileAttrs;
			}
			}
		} // GetFileAttr
	} // SqlFileAttr
}
