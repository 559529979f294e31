/*
 * Maps a file object onto SQL Server: the object's path is split into database, schema and object
 * names, and from an XML file definition the code creates a table for a physical file, a view for
 * simple, join or SQL logical files, or a one-row table holding a serialized print-file
 * definition. In the other direction it reads catalog queries back into a FileAttr with field, key
 * and record-length data. Creation attributes, definitions and print attributes are cached in weak
 * references, each guarded by its own lock kind, and rebuilt when collected. Member mode, maximum
 * members and record wait are stored as extended properties. Most read operations run between
 * Prepare and Complete, and create, remove and rename open a Transactor, then commit or roll back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using System.Text;
using System.Xml;
using System.Xml.XPath;

using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.Common.Util;
using CYRIVO.DataGate.Client;
using CYRIVO.DataGate.Client.CopyData;
using CYRIVO.DataGate.Providers;

using FileObject = CYRIVO.DataGate.DataLink.FileObject;
using Strings = CYRIVO.DataGate.Client.Properties.Strings;
using MiscMessages = CYRIVO.DataGate.Client.Properties.MiscMessages;
using Dss = CYRIVO.DataGate.Client.Properties.Dss;

namespace CYRIVO.DataGate.ADO
{
	internal class SqlFileObject : SqlObject
		, IFileObject
		, IXmlObjectStreamer
		, IDgInternalFileObject
	{
		#region Fields

		/// <summary>
		/// Used as masks with the BitVector32 indexer, so fieldUsage[StatusBit] tests the bit of
		/// value 8 and fieldUsage[VarlenBit] the bit of value 16; matching fields are also copied
		/// into the StatusFields and VarlenFields lists.
		/// </summary>
		private const int StatusBit = 8;
		private const int VarlenBit = 16;

		/// <summary>
		/// Strongly held once the FileAttr getter builds it, so the catalog queries in GetFileAttr
		/// run at most once per instance.
		/// </summary>
		private FileAttr m_fileAttr = null;
		/// <summary>
		/// Member cache filled either by MemberObjects or by the helper while reading XML content;
		/// null means not loaded yet.
		/// </summary>
		private IMember[] m_aMembers = null;
		/// <summary>
		/// These caches can be collected; each getter calls TryGetTarget and rebuilds the value
		/// from the database when the target is gone.
		/// </summary>
		private readonly WeakReference<SqlCreationAttr> m_creationAttr = new WeakReference<SqlCreationAttr>(null);
		private readonly WeakReference<XmlDocument> m_printFileDefinition = new WeakReference<XmlDocument>(null);
		private readonly WeakReference<SqlFileDefInfo> m_dbFileDefinition = new WeakReference<SqlFileDefInfo>(null);
		private readonly WeakReference<XmlDocument> m_printCreateAttr = new WeakReference<XmlDocument>(null);
		private readonly SqlFileObjectHelper m_helper;
		/// <summary>
		/// One lock object per LockKind value; _ReservedLast only sizes the array, so every real
		/// kind has its own slot and unrelated caches never block each other.
		/// </summary>
		private readonly object[] m_locks = new object[(int)LockKind._ReservedLast];
		/// <summary>
		/// Nullable caches of extended properties: null means the property has not been read yet,
		/// and the setters fill them after writing the property.
		/// </summary>
		private int? m_waitForRecord;
		private int? m_maxMembers;

		#endregion

		#region Obsolete Members

		/// <summary>
		/// Each call copies the current enumerable into a new array, so callers get a snapshot.
		/// </summary>
		[Obsolete]
		public string[] FieldReferences
		{
			get { return ReferencedFields.ToArray(); }
		}

		[Obsolete]
		public IMember[] Members
		{
			get { return MemberObjects.ToArray(); }
		}

		/// <summary>
		/// A typed null local picks the ITypeOf overload; a bare null literal would be ambiguous
		/// against the GetTypeOf overload.
		/// </summary>
		[Obsolete]
		public Type GenTypedDataSet(ModuleBuilder mb, string typeName, System.Reflection.TypeAttributes attr, DataSetOptions opts)
		{
			ITypeOf typeDictionary = null;
			return GenTypedDataSet(mb, typeName, attr, opts, typeDictionary);
		}

		[Obsolete]
		public Type GenTypedDataSet(ModuleBuilder mb, string typeName, System.Reflection.TypeAttributes attr, DataSetOptions opts, GetTypeOf typeOfDelegate)
		{
			// Complete sits in finally, so it runs even when building the data set or the type
			// throws after Prepare succeeded.
			try
			{
				Prepare();
				AdgDataSet ds = GetAdgDataSet(opts);
				return GenTypedDataSet(mb, typeName, attr, (DataSet)ds, typeOfDelegate);
			}
			finally
			{
				Complete();
			}
		}

		[Obsolete]
		public Type GenTypedDataSet(ModuleBuilder mb, string typeName, System.Reflection.TypeAttributes attr, DataSetOptions opts, ITypeOf typeDictionary)
		{
			try
			{
				Prepare();
				AdgDataSet ds = GetAdgDataSet(opts);
				return GenTypedDataSet(mb, typeName, attr, (DataSet)ds, typeDictionary);
			}
			finally
			{
				Complete();
			}
		}

		/// <summary>
		/// The static overloads take an existing DataSet and hand it to FormatTypeBuilder, which
		/// emits the typed class into the given module.
		/// </summary>
		[Obsolete]
		public static Type GenTypedDataSet(ModuleBuilder mb, string typeName, System.Reflection.TypeAttributes attr, DataSet ds)
		{
			ITypeOf typeDictionary = null;
			return GenTypedDataSet(mb, typeName, attr, ds, typeDictionary);
		}

		[Obsolete]
		public static Type GenTypedDataSet(ModuleBuilder mb, string typeName, System.Reflection.TypeAttributes attr, DataSet ds, GetTypeOf typeOfDelegate)
		{
			var builder = new FormatTypeBuilder(mb, ds, typeOfDelegate);
			return builder.GetTypedDataSet(typeName, attr);
		}

		[Obsolete]
		public static Type GenTypedDataSet(ModuleBuilder mb, string typeName, System.Reflection.TypeAttributes attr, DataSet ds, ITypeOf typeDictionary)
		{
			var builder = new FormatTypeBuilder(mb, ds, typeDictionary);
			return builder.GetTypedDataSet(typeName, attr);
		}

		#endregion

		#region Constructors

		/// <summary>
		/// The helper and the per-kind lock objects are set up here, before any cached property can
		/// run, because every lazy getter locks on m_locks.
		/// </summary>
		public SqlFileObject(AdgConnection cn, string path, IDbTransaction transaction)
			: base(cn, path, AdgObjectTypes.File, transaction)
		{
			m_helper = new SqlFileObjectHelper(this);
			for (int i = 0; i < m_locks.Length; i++)
			{
				m_locks[i] = new object();
			}
		}

		#endregion

		#region Base Object Overrides

		/// <summary>
		/// A path that fails to split is rejected as an invalid object name; "*LIBL" is passed to
		/// the splitter along with the schema-syntax setting.
		/// </summary>
		protected override void ParseSqlNames()
		{
			string databaseName, schemaName, objectName;

			if (!PathHelper.SplitSqlObjectPath(m_pathname, out databaseName, out schemaName, out objectName, "*LIBL",
																				 Dss.Default.UseOldSchemaSyntax))
			{
				throw new dgException(dgErrorNumber.dgEmINVOBJNAME);
			}

			DatabaseName = PathHelper.DgToSsName(databaseName);

			// The object-name conversion depends on Source, so it runs inside UseConnection.
			UseConnection(_ => ObjectName = PathHelper.DgToSsFileName(objectName, Source));

			OwnerName = PathHelper.DgToSsName(schemaName);
		}

		public override AdgObjectElement SchemaID
		{
			get { return m_helper.SchemaID; }
		}

		#endregion

		#region Create Operations

		/// <summary>
		/// Dispatches on the fileType attribute of Definition. Multiformat is refused, the three
		/// logical kinds become views, physical becomes a table, and both print kinds become a
		/// print table. For physical files the callback writes column descriptions and creation
		/// attributes inside the table's transaction. ObjectName is then reassigned because
		/// CreateTable may have swapped in a generated unique name.
		/// </summary>
		protected override void Createx()
		{
			switch (GetFileDefFileType(Definition))
			{
				case FileDefElement.FileType.multiformat:
					throw new dgException(dgErrorNumber.dgEqNOMULTIFMT);
				case FileDefElement.FileType.join:
				case FileDefElement.FileType.sqlLogical:
				case FileDefElement.FileType.simple:
					CreateLogicalDatabaseFile();
					break;
				case FileDefElement.FileType.physical:
					{
						string tableName = ObjectName;
						CreateTable(ref tableName, false, formatDef =>
						{
							SetFieldsText(formatDef.FieldCollection.Fields);
							SetCreateAttr();
						});
						ObjectName = tableName;

						break;
					}
				case FileDefElement.FileType.netPrint:
				case FileDefElement.FileType.print:
					CreatePrintFile();
					break;
				default:
					throw new dgException(dgErrorNumber.dgEcINVFILETYPE);
			}
		}

		/// <summary>
		/// Builds and runs CREATE TABLE from the first format. Preconditions: no base files, at
		/// most 1024 fields and at most 32 keys. Non-null columns get defaults in a second step,
		/// the access path and the optional callback follow, and everything commits together. On
		/// failure the name is restored, the transaction rolled back, and SQL error 2714 (object
		/// already exists) is turned into a duplicate-object error.
		/// </summary>
		private void CreateTable(ref string tableName, bool bIsForMember, Action<FormatDef> postCreate)
		{
			if (SqlFileDef.BaseFiles.Bases.Any()) throw new dgException(dgErrorNumber.dgEINVARG);

			FormatDef formatDef = SqlFileDef.Formats.First();

			if (formatDef.FieldCollection.Count > 1024)
			{
				throw new dgException(dgErrorNumber.dgEqMAXCOLS);
			}

			if (formatDef.KeyCollection.Count > 32)
			{
				throw new dgException(dgErrorNumber.dgEqMAXKEYS);
			}

			// Without multi-member support in the database the file is limited to one member
			// before anything is created.
			if (!m_helper.DatabaseSupportsMultiMember)
			{
				SqlCreationAttributes.SetMaxMembers(1);
			}

			// A field reference file creates one user-defined type per field and no table; the
			// whole transactional branch below is skipped.
			if (IsFieldRefFile)
			{
				AddUserDefinedTypes(SqlFileDef);
			}
			else
			{
				// Kept so a failed create can put back the requested name after a generated unique
				// name was tried.
				string saveLastResortName = tableName;
				if (IsStarUnique(PathHelper.SsToDgFileName(tableName, Source), IsInQtemp, Source))
				{
					tableName = PathHelper.DgToSsFileName(MakeUniqueName(), Source);
				}

				using (new Transactor(this, "CreateTable"))
				{
					List<FormatField> defaultsToSet =
						new List<FormatField>(formatDef.FieldCollection.Count);

					var sbCreateTable = new StringBuilder("Create Table [" + OwnerNameOrDbo + "].[" + tableName + "]( ");

					foreach (var fieldDef in formatDef.FieldCollection.Fields)
					{
						CYRIVO.DataGate.Common.DataTypes dt = fieldDef.FieldAttr.DataType;
						sbCreateTable.AppendLine();

						string fieldName = fieldDef.FieldAttr.Name;
						sbCreateTable.Append("   [" + fieldName + "] ");

						string udtName = string.Empty;
						string udtParams = string.Empty;

						string sqlType;
						int length, scale, repetitions;

						// A field that references another field is typed by that field's name,
						// which is expected to exist as a user-defined type.
						if (fieldDef.FieldAttr.Reference.IsSet(ReferenceNode.FieldRefFlags.FieldHasRef))
						{
							udtName = fieldDef.FieldAttr.Reference.FieldName;
						}
						else
						{
							// The mapped type name decides the path. A name with the special
							// prefix is a custom type that must exist before the column uses it. A
							// parameterized name such as "decimal(9,2)" is split into "decimal"
							// and "(9,2)", so only the base name is bracketed: [decimal](9,2).
							udtName = SqlFileAttr.MapAdbTypeToDmoType(fieldDef, out sqlType, out length,
																	  out scale, out repetitions);
							if (udtName.StartsWith("*CYRIVO_DSS_", StringComparison.Ordinal))
							{
								EnsureUdtExists(udtName);
							}
							else if (udtName.ContainsOrdinal('('))
							{
								int pos = udtName.IndexOfOrdinal('(');
								udtParams = udtName.Substring(pos);
								udtName = udtName.Substring(0, pos);
							}
						}

						sbCreateTable.Append("[" + udtName + "]" + udtParams + " ");

						// Input-only fields must be identity or rowversion columns
						if (!fieldDef.FieldUsage.Value.HasFlag(FieldUsages.OUTPUT) &&
							fieldDef.FieldUsage.Value.HasFlag(FieldUsages.INPUT))
						{
							if (dt == DataTypes.Packed || dt == DataTypes.Zoned || dt == DataTypes.Binary)
							{
								FormatFieldTypeChild ftc = fieldDef.FieldAttr.FieldType.Child;

								if (0 == ftc.Precision)
								{
									sbCreateTable.Append("IDENTITY NOT NULL,");
									// continue skips collation and null handling; the identity
									// clause already ends with the column separator.
									continue;
								}
							}

							if (udtName == "rowversion")
							{
								sbCreateTable.Append(',');
								continue;
							}

							throw new dgException(dgErrorNumber.dgEcSQLROFIELD);
						}

						// ColumnCollation runs its lookup queries on each call, so each char or
						// nchar column triggers a collation lookup.
						if (IsCollatedType(udtName))
						{
							sbCreateTable.Append("COLLATE ");
							sbCreateTable.Append(ColumnCollation);
							sbCreateTable.Append(' ');
						}

						// Non-null columns are queued because their defaults are added afterwards
						// with ALTER TABLE.
						if ((fieldDef.FieldUsage & FieldUsages.NULLS) != FieldUsages.NULLS)
						{
							sbCreateTable.Append("NOT ");
							// only remember fields without NULLs
							defaultsToSet.Add(fieldDef);
						}

						sbCreateTable.Append("NULL,");
					}

					// Every column path above ends with a comma, so the last character is the
					// separator of the final column and is dropped before closing the list.
					sbCreateTable.Length -= 1;
					sbCreateTable.Append(')');
					sbCreateTable.AppendLine();

					try
					{
						var sqlCmd = new ObjectCommand(this,
													   sbCreateTable.ToString(), CommandBehavior.Default,
													   CommandType.Text);
						sqlCmd.ExecNonQuery();

						// Due to limitations of CREATE TABLE in TSQL fill in defaults now
						foreach (FormatField default2Set in defaultsToSet)
						{
							sbCreateTable.Clear();

							sbCreateTable.Append("Alter Table [" + OwnerNameOrDbo + "].[" + tableName + "] ADD DEFAULT ");

							// Non-null fields without an explicit default get the low value of their type.
							string defVal;
							// An empty default gets the type's low value, for example '' for Char
							// or 0 for Packed; a given default is normalized into a SQL literal
							// first.
							if (String.IsNullOrEmpty(default2Set.FieldAttr.Default.Value))
							{
								defVal = GetDefaultForType(default2Set.FieldAttr.DataType);
							}
							else
							{
								defVal = NormalizeDefaultValue(default2Set);
							}

							sbCreateTable.Append("(" + defVal + ")");
							sbCreateTable.Append(" FOR [" + default2Set.FieldAttr.Name + "]");

							var postCreateCommand = new ObjectCommand(this,
																	  sbCreateTable.ToString(), CommandBehavior.Default,
																	  CommandType.Text);
							postCreateCommand.ExecNonQuery();
						}

						// A table is its own base, so its name is passed twice; the last argument
						// is false when the table belongs to a member.
						SetAccessPath(SqlFileDef, tableName, tableName, !bIsForMember);

						if (null != postCreate)
						{
							// The callback runs before Commit, so its extended-property writes are
							// part of the same transaction as the CREATE.
							postCreate(formatDef);
						}

						Transaction.Commit();
						return;
					}
					catch (Exception ex)
					{
						tableName = saveLastResortName;

						// Rollback is attempted only when a SQL transaction exists or the
						// transaction is bound to the source's own connection.
						if (SqlTransRef.GetSqlTrans(Transaction) != null || Transaction.Connection == Source.SqlConnection)
						{
							Transaction.Rollback();
						}
						ValueTuple<int, dgErrorNumber>[] map =
						{
							(2714, dgErrorNumber.dgEmDUPOBJ),
						};
						dgErrorNumber dge;
						// A matching SQL error number becomes a dgException; any other exception
						// is rethrown unchanged with its stack.
						if (CommandHelper.TryFindSituationalErrorCode(ex, map, out dge))
						{
							throw new dgException(dge, ex);
						}
						throw;
					}
				}
			}

		}

		/// <summary>
		/// Copies wait time and maximum members from the creation attributes into extended
		/// properties, then chooses the member mode. A forced mode wins. Otherwise a negative or
		/// greater-than-one maximum means multi-member, for example -1 takes the second branch. A
		/// maximum of 1 gives single-member unless the file is already multi-member.
		/// </summary>
		private void SetCreateAttr(SqlMemberMode forceMemberMode = SqlMemberMode.Unknown)
		{
			WaitForRecord = SqlCreationAttributes.WaitForRecord;

			MaxMembers = SqlCreationAttributes.MaxMembers;

			if (forceMemberMode != SqlMemberMode.Unknown)
			{
				MemberMode = forceMemberMode;
			}
			else if (0 > MaxMembers || MaxMembers > 1)
			{
				MemberMode = SqlMemberMode.MultiMember;
			}
			else if (MemberMode != SqlMemberMode.MultiMember)
			{
				MemberMode = SqlMemberMode.SingleMember;
			}
		}

		/// <summary>
		/// For each field, the text element becomes the column's MS_Description extended property,
		/// and the non-null headings, joined with single spaces and trimmed, become MS_Caption;
		/// headings {"Cust", null, "Name"} give "Cust Name".
		/// </summary>
		private void SetFieldsText(IEnumerable<FormatField> fields)
		{
			foreach (FormatFieldAttr ffa in fields.Select(f => f.FieldAttr))
			{
				XmlElement xel = ffa.Text.Element;
				if (xel != null)
				{
					string strDescription = XmlElementConverter.GetElementText(xel);

					if (strDescription != null && !String.IsNullOrEmpty(strDescription))
					{
						SetProperty(
							"MS_Description", strDescription, DatabaseName, OwnerNameOrDbo, ObjectName, AdgObjectType, TableOrView, "COLUMN",
									ffa.Name);
					}
				}

				var descriptions = new StringBuilder();
				HeadingsElementConverter hec = ffa.Headings;
				if (hec != null)
				{
					string[] headingsStrArr = hec.Headings;
					if (headingsStrArr != null)
					{
						foreach (string strHeading in headingsStrArr.Where(h => h != null))
						{
							descriptions.Append(strHeading);
							descriptions.Append(' ');
						}
						string descStr = descriptions.ToString().Trim();
						if (!String.IsNullOrEmpty(descStr))
						{
							SetProperty(
								"MS_Caption", descStr, DatabaseName, OwnerNameOrDbo, ObjectName, AdgObjectType, TableOrView, "COLUMN",
										ffa.Name);
						}
					}
				}
			}
		}

		/// <summary>
		/// Date and Time defaults are parsed in the field's own format and rewritten as ISO or HMS
		/// literals, Timestamp defaults get their separators rewritten, and all other types are
		/// passed through as written.
		/// </summary>
		private static string NormalizeDefaultValue(FormatField fieldDef) {
			string defVal = fieldDef.FieldAttr.Default.Value;
			var dt = fieldDef.FieldAttr.DataType;

			switch (dt)
			{
				case CYRIVO.DataGate.Common.DataTypes.Date:
					var dtFormat = fieldDef.FieldAttr.FieldType.Child.DtFormat;
					return AdjustDateOrTimeToSqlValue(defVal, dt, dtFormat, CYRIVO.DataGate.Common.DateTimeFormat.ISO);
				case CYRIVO.DataGate.Common.DataTypes.Time:
					dtFormat = fieldDef.FieldAttr.FieldType.Child.DtFormat;
					return AdjustDateOrTimeToSqlValue(defVal, dt, dtFormat, CYRIVO.DataGate.Common.DateTimeFormat.HMS);
				case CYRIVO.DataGate.Common.DataTypes.Timestamp:
					return AdjustTimestampToSqlValue(defVal);
				default:
					return defVal;
			}

		}
		/// <summary>
		/// Overwrites positions 10, 13 and 16 and keeps the first 26 characters, so
		/// "YYYY-MM-DD-hh.mm.ss.ffffff" becomes 'YYYY-MM-DD hh:mm:ss.ffffff'. Input shorter than 26
		/// characters throws.
		/// </summary>
		private static string AdjustTimestampToSqlValue(string defVal) {
			// Converts the DG timestamp separators into the SQL date time syntax.
			DateTimeFormat dataFormat = CYRIVO.DataGate.Common.DateTimeFormat.ISO;

			var dtConverter = DgDateTimeConverter.Create(DataTypes.Timestamp, dataFormat);

			var dateArray = defVal.ToCharArray();

			dateArray[10] = ' ';
			dateArray[13] = ':';
			dateArray[16] = ':';

			return SingleQuoted(new string(dateArray, 0, 26));
		}


		/// <summary>
		/// Doubles embedded quotes before wrapping, so it's becomes 'it''s'; a null input yields
		/// ''.
		/// </summary>
		private static string SingleQuoted(string unquoted)
		{
			return new StringBuilder().Append('\'').Append(unquoted?.Replace("'", "''")).Append('\'').ToString();
		}
		/// <summary>
		/// Round-trips through DateTime: parse with a converter for the source format, format with
		/// one for the target format, then quote the result.
		/// </summary>
		private static string AdjustDateOrTimeToSqlValue(string defVal, CYRIVO.DataGate.Common.DataTypes dt, CYRIVO.DataGate.Common.DateTimeFormat dtFormat, CYRIVO.DataGate.Common.DateTimeFormat sqlFormat) {
			var dtConverter = DgDateTimeConverter.Create(dt, dtFormat);

			DateTime dateTime = (DateTime)dtConverter.ConvertFrom(defVal);

			dtConverter = DgDateTimeConverter.Create(dt, sqlFormat);
			string retVal = dtConverter.ConvertTo(dateTime, typeof(string)) as string;

			return SingleQuoted(retVal);
		}

		/// <summary>
		/// Low values used as column defaults for non-null fields with no explicit default; any
		/// type not listed throws with an ArgumentException naming the type.
		/// </summary>
		private static string GetDefaultForType(CYRIVO.DataGate.Common.DataTypes dataType) {
			switch (dataType)
			{
				case CYRIVO.DataGate.Common.DataTypes.Date:
					{
						return "'0001-01-01'";
					}
				case CYRIVO.DataGate.Common.DataTypes.Time:
					{
						return "'00:00:00'";
					}
				case CYRIVO.DataGate.Common.DataTypes.Timestamp:
					{
						return "'0001-01-01 00:00:00.000000'";
					}
				case CYRIVO.DataGate.Common.DataTypes.Char:
				case CYRIVO.DataGate.Common.DataTypes.DBCS:
				case CYRIVO.DataGate.Common.DataTypes.Unicode:
					{
						return "''";
					}
				case CYRIVO.DataGate.Common.DataTypes.Boolean:
					{
						return "0";
					}
				case CYRIVO.DataGate.Common.DataTypes.Hex:
					{
						return "0x0";
					}
				case CYRIVO.DataGate.Common.DataTypes.Packed:
				case CYRIVO.DataGate.Common.DataTypes.Zoned:
				case CYRIVO.DataGate.Common.DataTypes.Binary:
				case CYRIVO.DataGate.Common.DataTypes.Float:
				case CYRIVO.DataGate.Common.DataTypes.Integer:
					{
						return "0";
					}
				default:
					{
						throw new dgException(dgErrorNumber.dgEcINVOPTYPE, new
							ArgumentException(String.Format("Type {0} has no " +
														"\"lo-val\" default value defined.", dataType)));
					}
			}

		}


		/// <summary>
		/// Decodes a custom type name into its physical SQL type; a name the decoder can't read is
		/// rejected as an invalid field format.
		/// </summary>
		private void EnsureUdtExists(string typeName)
		{
			string physicalType;
			DataTypes dt;
			DateTimeFormat dtFormat;
			int precision;
			bool isRepeat;

			if (!SqlFileAttr.TryDecodeUdtType(typeName, out dt, out dtFormat, out precision, out isRepeat, out physicalType))
			{
				throw new dgException(dgErrorNumber.dgEcFLDINVFMT,
										 new ArgumentException("Type '" + typeName + "' is not a known DG type."));
			}

			CreateUdtIfNecessary(typeName, physicalType);
		}

		/// <summary>
		/// Strips one pair of surrounding brackets, then counts rows in sys.types with that name;
		/// the type counts as existing only when the count is exactly 1. Otherwise it is created as
		/// nullable from the physical type, with any parameter suffix moved outside the brackets:
		/// physical "decimal(9,2)" gives create type [T] from [decimal](9,2) null.
		/// </summary>
		private void CreateUdtIfNecessary(string typeName, string physicalType)
		{

			bool bTypeExists = false;
			typeName = typeName.TrimEnd(']').TrimStart('[');

			var cmdExist = "select count(*) " +
						   "from sys.types " +
						   "where [name] = @typeName";

			ObjectCommand exists = new ObjectCommand(this, cmdExist, CommandBehavior.SingleRow, CommandType.Text);
			exists.AddInputParameter("@typeName", typeName);

			exists.Exec(rdr =>
			{
				bTypeExists = rdr.HasRows && rdr.Read() && Convert.ToInt32(rdr[0], CultureInfo.InvariantCulture) == 1;
			});

			if (!bTypeExists)
			{
				string precReDecQual = string.Empty;

				if (physicalType.ContainsOrdinal('('))
				{
					precReDecQual = physicalType.Substring(physicalType.IndexOfOrdinal('('));
					physicalType = physicalType.Substring(0, physicalType.Length - precReDecQual.Length);
				}

				cmdExist = "create type [" + typeName + "] from [" + physicalType + "]" + precReDecQual + " null";

				ObjectCommand createIt = new ObjectCommand(this, cmdExist, CommandBehavior.Default, CommandType.Text);
				createIt.ExecNonQuery();
			}
		}

		/// <summary>
		/// "U" plus the 32 hex digits of a new GUID without hyphens: the D format groups 8-4-4-4-12
		/// start at offsets 0, 9, 14, 19 and 24, so the name is 33 characters. QTEMP names also get
		/// the session tag.
		/// </summary>
		private string MakeUniqueName()
		{
			var uniqueName = new StringBuilder("U");
			var guidStr = Guid.NewGuid().ToString("D", CultureInfo.InvariantCulture);
			uniqueName.Append(guidStr.Substring(0, 8));
			uniqueName.Append(guidStr.Substring(9, 4));
			uniqueName.Append(guidStr.Substring(14, 4));
			uniqueName.Append(guidStr.Substring(19, 2));
			uniqueName.Append(guidStr.Substring(24, 12));
			return IsInQtemp ? GetSessionTaggedObjectName(uniqueName.ToString()) : uniqueName.ToString();
		}

		/// <summary>
		/// Creates one user-defined type per field of the first format, named after the field and
		/// NOT NULL unless the field allows nulls. A dgEqINVUSRTYPE failure is tolerated only if
		/// the library's own field reference file already has a matching field; otherwise it
		/// escapes at once. Other failures are collected and reported together at the end.
		/// </summary>
		private void AddUserDefinedTypes(SqlFileDefInfo fileDef)
		{
			var udtErrors = new List<Exception>();
			var errMessage = new StringBuilder();
			SqlFileDefInfo parentFileDef = null;
			foreach (var fieldDef in fileDef.Formats[0].FieldCollection.Fields)
			{
				string sqlType;
				int length, scale, repetitions;
				var columnType = SqlFileAttr.MapAdbTypeToDmoType(fieldDef, out sqlType, out length, out scale, out repetitions);
				var createUdt = new StringBuilder("create type ");
				createUdt.Append("[" + fieldDef.FieldAttr.Name + "] from [" + columnType + "]");

				if ((fieldDef.FieldUsage & FieldUsages.NULLS) != FieldUsages.NULLS)
				{
					createUdt.Append("not ");
				}

				createUdt.Append("null");

				var createTypeCmd = new ObjectCommand(this, createUdt.ToString(), CommandBehavior.Default, CommandType.Text);
				try
				{
					createTypeCmd.ExecNonQuery();
				}
				catch (dgException dge) when (dge.Error == dgErrorNumber.dgEqINVUSRTYPE)
				{
					// The library's field reference definition is loaded lazily and only once per
					// call, however many types collide.
					if (parentFileDef == null)
					{
						parentFileDef = GetFileDefFromUserTypes(PathHelper.SsToDgName(DatabaseName));
					}

					if (!parentFileDef.Formats[0].FieldCollection.HasMatch(fieldDef))
					{
						throw;
					}
				}
				catch (Exception ex)
				{
					// The message lists at most 15 field names and then ", ..."; with 20 failures
					// it reads "20 F1, F2, ..., F15, ...", and the aggregate holds only the first
					// 15 exceptions.
					if (udtErrors.Count == 15)
						errMessage.Append(", ...");
					else if (udtErrors.Count < 15)
					{
						if (udtErrors.Count > 0) errMessage.Append(", ");
						errMessage.Append(fieldDef.FieldAttr.Name);
					}
					udtErrors.Add(ex);
				}
			}

			if (udtErrors.Count > 0)
			{
				var aggregate = new AggregateException(MiscMessages.SqlFileObject_UdfAggregate, udtErrors.Take(15));
				errMessage.Insert(0, $"{udtErrors.Count} ");
				throw new dgException(dgErrorNumber.dgEqINVUSRTYPE, udtErrors.Count, dgErrorClass.dgEC_SqlServer,
										 string.Empty, errMessage.ToString(),
										 aggregate);
			}
		}

		private SqlFileDefInfo GetFileDefFromUserTypes(string library)
		{
			// The definition is read before the temporary object is disposed; the returned
			// SqlFileDefInfo is kept by the caller.
			using (var ff = new SqlFileObject(Connection, library + "/*FIELDREF", Transaction))
			{
				return ff.SqlFileDef;
			}
		}

		/// <summary>
		/// Creates the member's table under the member's own name (or a generated one) through the
		/// shared table path. The callback tags that table with the owning file's name and switches
		/// the file to multi-member. objName returns the name actually used.
		/// </summary>
		internal void CreateChildMemberTable(SqlMember mbr, out string objName)
		{
			objName = mbr.ObjectName;
			CreateTable(ref objName, true, fd => {
									SetProperty("CYRIVO_FileOrMember", ObjectName, DatabaseName, OwnerNameOrDbo, mbr.ObjectName,
													mbr.AdgObjectType, TableOrView);
									MemberMode = SqlMemberMode.MultiMember;
			});
		}


		/// <summary>
		/// Writes the print file definition through a data link adapter into one buffer and the
		/// print creation attributes into another. It then creates the table from a script and
		/// inserts a single row holding 1, the attributes and the definition, all in one
		/// transaction that is rolled back on any failure.
		/// </summary>
		private void CreatePrintFile()
		{
			using (var defStream = new MemoryStream())
			using (var writeData = new MemoryStream())
			{
				using (new Transactor(this, "CreatePrintFile"))
				{
					try
					{
						using (var dl = new SqlDataLinkAdapter(writeData, Encoding.Default, this.Source.Canceler,
															   true))
						{
							DataLink.NetFileDef newFileDef = new DataLink.NetFileDef(this.SqlPrintFileDef);
							newFileDef.Write(dl);
						}
						bool olePrint = (AdgSubType == AdgSubTypes.OlePrint);

						using (BinaryWriter bw = new BinaryWriter(defStream, Encoding.Default, true))
						{
							(this.PrintCreationAttr as SqlPrintCreateAttr).WriteTo(bw, olePrint);
						}

						// The attribute column is sized from the serialized attributes: 256 when
						// they fit, else 768, so 300 bytes of attributes gives 768.
						int csize = ((defStream.Length > 256) ? 768 : 256);

						var sqlCommand =
							String.Format(SqlScript.Culture, SqlScript.CreatePrintFileTableFmt, PathHelper.Unbracketed(OwnerNameOrDbo),
										  PathHelper.Unbracketed(ObjectName), csize);

						var tableCreateCommand = new ObjectCommand(this, sqlCommand, CommandBehavior.Default,
																   CommandType.Text);
						tableCreateCommand.ExecNonQuery();

						sqlCommand = "insert into " + PathHelper.Bracketed(DatabaseName) +
									 "." + PathHelper.Bracketed(OwnerNameOrDbo) +
									 "." + PathHelper.Bracketed(ObjectName) +
									 " (CyrivoPrintFile, Attributes, FileDef) values (@apf, @a, @fd)";

						var sqlParams = new[]
											{
												new SqlParameter("@apf", 1),
												new SqlParameter("@a", defStream.ToArray()),
												new SqlParameter("@fd", writeData.ToArray())
											};

						var com = new ObjectCommand(this,
													sqlCommand, CommandBehavior.SingleResult, CommandType.Text)
						{
							Behavior = CommandBehavior.Default,
							GeneralParameters = sqlParams
						};
						com.ExecNonQuery();

						Transaction.Commit();
					}
					catch
					{
						Transaction.Rollback();
						throw;
					}
				}
			}
		}


		/// <summary>
		/// Creates a view over 1 to 32 base files, which must all be in this file's database. Join
		/// files must be single-member. The view kind decides the builder. Afterwards the file
		/// becomes multi-member when the database allows it and any base is multi-member. Every
		/// base object opened here is disposed in finally, whether creation succeeds or not.
		/// </summary>
		private void CreateLogicalDatabaseFile()
		{
			if (!BaseObjects.Any() || (BaseObjects.Count() > 32))
			{
				throw new dgException(dgErrorNumber.dgEmINVBASECOUNT);
			}

			if (!m_helper.DatabaseSupportsMultiMember)
			{
				SqlCreationAttributes.SetMaxMembers(1);
			}

			// Join files cannot have multiple members
			if (SqlCreationAttributes.MaxMembers != 1 && SqlFileDef.FileType == FileDefElement.FileType.join)
			{
				throw new dgException(dgErrorNumber.dgEqINVMULTMBR, 0, dgErrorClass.dgEC_SqlServer, null, null);
			}
			using (new Transactor(this, "CreateLogicalDatabaseFile"))
			{
				var lBaseFileList = new List<SqlFileObject>();
				try
				{
					lBaseFileList.AddRange(BaseObjects.Select(
						bf => new SqlFileObject(Connection, bf, Transaction)));

					// Cross-database bases are refused before any SQL runs.
					if (lBaseFileList.Any(bf => !String.Equals(bf.DatabaseName, DatabaseName, StringComparison.OrdinalIgnoreCase)))
					{
						string minimalMsg = Strings.SqlFileObject_LogicalFilesSameLibrary;


						throw new dgException(dgErrorNumber.dgENOTIMPL, 0, dgErrorClass.dgEC_Unknown, null, minimalMsg);
					}

					switch (SqlFileDef.FileType)
					{
						case FileDefElement.FileType.join:
						case FileDefElement.FileType.simple:
							CreateSimpleOrJoin(lBaseFileList);
							break;
						case FileDefElement.FileType.sqlLogical:
							CreateSqlLogical(lBaseFileList);
							break;
						case FileDefElement.FileType.multiformat:
							throw new dgException(dgErrorNumber.dgEqNOMULTIFMT);
						default:
							throw new dgException(dgErrorNumber.dgEcINVFILETYPE);
					}

					SqlMemberMode mm = SqlMemberMode.Unknown;
					if (m_helper.DatabaseSupportsMultiMember)
					{
						if (lBaseFileList.Any(bf => bf.MemberMode == SqlMemberMode.MultiMember))
						{
							mm = SqlMemberMode.MultiMember;
						}
					}
					SetCreateAttr(mm);

					Transaction.Commit();
				}
				catch
				{
					if (SqlTransRef.GetSqlTrans(Transaction) != null || Transaction.Connection == Source.SqlConnection)
					{
						Transaction.Rollback();
					}
					throw;
				}
				finally
				{
					foreach (var baseFile in lBaseFileList)
					{
						// The empty using block only disposes each base object.
						using (baseFile)
						{
						}
					}
				}
			}
		}


		/// <summary>
		/// Builds CREATE VIEW. A simple file with a cloned format selects *. Otherwise each field
		/// becomes its derived column expression, aliased when the expression differs from the
		/// bracketed field name. FROM names the first base, qualified by database only when it
		/// differs, then the join clauses and the WHERE clause follow. On failure the requested
		/// name is restored.
		/// </summary>
		private void CreateSimpleOrJoin(IEnumerable<SqlFileObject> baseFileList)
		{
			FormatDef formatDef = SqlFileDef.Formats[0];
			if (formatDef.FieldCollection.Count > 1024)
			{
				throw new dgException(dgErrorNumber.dgEqMAXCOLS);
			}

			if (formatDef.KeyCollection.Count > 32)
			{
				throw new dgException(dgErrorNumber.dgEqMAXKEYS);
			}

			string saveLastResortName = ObjectName;
			if (IsStarUnique(PathHelper.SsToDgFileName(ObjectName, Source), IsInQtemp, Source))
			{
				ObjectName = PathHelper.DgToSsFileName(MakeUniqueName(), Source);
			}

			var viewDef = new StringBuilder("Create View [" + OwnerNameOrDbo + "].[" + ObjectName + "] As Select ");
			if (SqlFileDef.FileType == FileDefElement.FileType.simple && formatDef.ClonedFormat)
			{
				viewDef.Append('*');
			}
			else
			{
				foreach (var fieldDef in formatDef.FieldCollection.Fields)
				{
					// The comparison is by reference against the first field, so a comma goes
					// before every column except the first.
					if (fieldDef != formatDef.FieldCollection.Fields.First())
					{
						viewDef.Append(',');
					}
					viewDef.AppendLine();
					StringBuilder columnDef = CreateLogicalColumn(baseFileList, fieldDef);
					viewDef.Append(columnDef);
					if (columnDef.ToString() != PathHelper.Bracketed(fieldDef.FieldAttr.Name))
					{
						viewDef.Append(" As ");
						viewDef.Append(PathHelper.Bracketed(fieldDef.FieldAttr.Name));
					}
				}
			}
			viewDef.AppendLine();
			viewDef.Append("From ");
			SqlFileObject baseFile = baseFileList.First();
			if (!String.Equals(baseFile.DatabaseName, DatabaseName, StringComparison.OrdinalIgnoreCase))
			{
				viewDef.Append(PathHelper.Bracketed(baseFile.DatabaseName));
				viewDef.Append('.');
			}
			viewDef.Append(baseFile.GetSchemaObjectName(true));
			viewDef.Append(CreateJoinClauses(baseFileList));
			viewDef.Append(CreateSelOmitWhereClause(baseFileList, formatDef));

			try
			{
				var sqlCmd = new ObjectCommand(this, viewDef.ToString(), CommandBehavior.Default, CommandType.Text);
				sqlCmd.ExecNonQuery();

				// The view's access path is recorded against the first base's table name.
				SetAccessPath(SqlFileDef, baseFile.ObjectName, ObjectName, true);
			}
			catch (Exception)
			{
				ObjectName = saveLastResortName;
				throw;
			}
		}

		/// <summary>
		/// Select rules are joined with OR. Each omit rule opens " (NOT(rule) AND(" and queues
		/// "))", so later rules land inside it. When the last rule is an omit, (1=1) fills the open
		/// AND. [omit A, select B] gives "WHERE  (NOT(A) AND(B))", and [select A, omit B] gives
		/// "WHERE A OR  (NOT(B) AND((1=1)))". No rules gives an empty clause.
		/// </summary>
		private StringBuilder CreateSelOmitWhereClause(IEnumerable<SqlFileObject> baseFileList,
																	  FormatDef formatDef)
		{
			var retVal = new StringBuilder();

			var ssElements = formatDef.SelectOmit.RuleInfoList;
			if (!ssElements.Any())
				return retVal;

			var omitList = new StringBuilder();

			retVal.AppendLine();
			retVal.Append("WHERE ");

			foreach (var ruleInfo in ssElements)
			{
				// Only text rules add SQL; other rule kinds add nothing here.
				var selOmitTextRule = ruleInfo.Rule as SelOmitTextRule;
				if (null != selOmitTextRule)
				{
					StringBuilder sqlRule;
					using (Expression eqInst = new Expression(formatDef, selOmitTextRule.Text))
					{
						sqlRule = CreateSqlRule(eqInst.Root, baseFileList, formatDef);
					}

					if (ruleInfo.Type == SelOmitRuleInfo.SelectType.select)
					{
						retVal.Append(sqlRule);
						if (ruleInfo != ssElements.Last()) retVal.Append(" OR ");
					}

					if (ruleInfo.Type == SelOmitRuleInfo.SelectType.omit)
					{
						retVal.Append(" (NOT(");
						retVal.Append(sqlRule);
						retVal.Append(") AND(");
						omitList.Append("))");
					}
				}
			}

			if (ssElements.Last().Type == SelOmitRuleInfo.SelectType.omit)
			{
				retVal.Append("(1=1)");
			}

			retVal.Append(omitList);
			return retVal;
		}

		/// <summary>
		/// Walks the condition tree recursively. AND and OR nodes wrap both sides in parentheses.
		/// The six relational operators map to SQL operators between two operands. ALLT and ALLF
		/// become (1=1) and (1=0). Any other operator yields empty text.
		/// </summary>
		private StringBuilder CreateSqlRule(CondOp conditional, IEnumerable<SqlFileObject> baseFileList, FormatDef formatDef)
		{
			var sqlRule = new StringBuilder();

			if (conditional.Operator == CondType.AND)
			{
				var logic = conditional as LogicalOp;
				sqlRule.Append('(');
				sqlRule.Append(CreateSqlRule(logic.LeftExpr, baseFileList, formatDef));
				sqlRule.Append(" AND ");
				sqlRule.Append(CreateSqlRule(logic.RightExpr, baseFileList, formatDef));
				sqlRule.Append(" ) ");
			}
			else if (conditional.Operator == CondType.OR)
			{
				var logic = conditional as LogicalOp;
				sqlRule.Append('(');
				sqlRule.Append(CreateSqlRule(logic.LeftExpr, baseFileList, formatDef));
				sqlRule.Append(" OR ");
				sqlRule.Append(CreateSqlRule(logic.RightExpr, baseFileList, formatDef));
				sqlRule.Append(" ) ");
			}
			else if (conditional.Operator == CondType.EQ || conditional.Operator == CondType.GT ||
					 conditional.Operator == CondType.LT || conditional.Operator == CondType.NEQ ||
					 conditional.Operator == CondType.GTEQ || conditional.Operator == CondType.LTEQ)
			{
				var relation = conditional as RelationalOp;
				sqlRule.Append(CreateOperand(relation.LeftOperand, baseFileList));
				switch (relation.Operator)
				{
					case CondType.EQ:
						sqlRule.Append(" = ");
						break;
					case CondType.GT:
						sqlRule.Append(" > ");
						break;
					case CondType.LT:
						sqlRule.Append(" < ");
						break;
					case CondType.NEQ:
						sqlRule.Append(" != ");
						break;
					case CondType.GTEQ:
						sqlRule.Append(" >= ");
						break;
					case CondType.LTEQ:
						sqlRule.Append(" <= ");
						break;
					default:
						throw new dgException(dgErrorNumber.dgErTYPECONFL);
				}
				sqlRule.Append(CreateOperand(relation.RightOperand, baseFileList));
			}
			else if (conditional.Operator == CondType.ALLT)
			{
				sqlRule.Append(" (1=1) ");
			}
			else if (conditional.Operator == CondType.ALLF)
			{
				sqlRule.Append(" (1=0) ");
			}

			return sqlRule;
		}

		//
		// Operand
		//
		private StringBuilder CreateOperand(Operand opObj, IEnumerable<SqlFileObject> baseFileList)
		{
			StringBuilder op;
			// A field operand becomes the same column expression the view uses, a character
			// constant becomes a quoted literal formatted with the invariant culture, a number is
			// appended as is, and any other operand type contributes nothing.
			switch (opObj.Type)
			{
				case OpType.Field:
					op = CreateLogicalColumn(baseFileList, opObj.Field);
					break;
				case OpType.Character:
					op = new StringBuilder();
					op.Append(SingleQuoted(Convert.ToString(opObj.Constant, CultureInfo.InvariantCulture)));
					break;
				case OpType.Number:
					op = new StringBuilder();
					op.Append(opObj.Constant);
					break;
				default:
					op = new StringBuilder();
					break;
			}

			return op;
		}


		/// <summary>
		/// Only join files get JOIN clauses, and there must be exactly one selector per base after
		/// the first. JNMDFLT picks LEFT OUTER, otherwise INNER. For bases [A, B] with a selector
		/// on file index 0 pairing K1 with K2 the result is "INNER JOIN B ON A.[K1] = B.[K2]". Each
		/// side is qualified by schema, and by database only when it differs.
		/// </summary>
		private StringBuilder CreateJoinClauses(IEnumerable<SqlFileObject> baseFileList)
		{
			var retVal = new StringBuilder();

			if (SqlFileDef.FileType != FileDefElement.FileType.join) return retVal;

			var selectors = SqlFileDef.SelectorsCollection.Selectors;
			if (selectors.Count < 1 || (selectors.Count + 1) != baseFileList.Count())
				throw new dgException(dgErrorNumber.dgErSECNOTDEF);

			var sbSelector = new StringBuilder();
			sbSelector.AppendLine();
			sbSelector.Append("    ");
			if ((SqlFileDef.FileUsage & FileDefInfo.FileUsages.JNMDFLT) == FileDefInfo.FileUsages.JNMDFLT)
			{
				sbSelector.Append("LEFT OUTER");
			}
			else
			{
				sbSelector.Append("INNER");
			}
			sbSelector.Append(" JOIN ");

			// The selector enumerator advances once per base after the first; the count check
			// above guarantees it never runs out.
			var slEnum = selectors.GetEnumerator();
			foreach (var baseFile in baseFileList.Skip(1))
			{
				slEnum.MoveNext();
				var bfName = new StringBuilder();
				// b is the base named by the selector's FileIndex, which supplies the primary
				// field; baseFile is the base being joined and supplies the secondary field.
				SqlFileObject b = baseFileList.Skip(slEnum.Current.FileIndex).First();
				if (!String.Equals(b.DatabaseName, DatabaseName, StringComparison.OrdinalIgnoreCase))
				{
					bfName.Append(PathHelper.Bracketed(b.DatabaseName));
					bfName.Append('.');
				}
				if (!String.IsNullOrEmpty(b.OwnerName))
				{
					bfName.Append(PathHelper.Bracketed(b.OwnerName));
				}
				if (bfName.Length > 0)
				{
					bfName.Append('.');
				}
				bfName.Append(PathHelper.Bracketed(b.ObjectName));

				var prevbfName = new StringBuilder();
				if (!String.Equals(baseFile.DatabaseName, DatabaseName, StringComparison.OrdinalIgnoreCase))
				{
					prevbfName.Append(PathHelper.Bracketed(baseFile.DatabaseName));
					prevbfName.Append('.');
				}
				if (!String.IsNullOrEmpty(baseFile.OwnerName))
				{
					prevbfName.Append(PathHelper.Bracketed(baseFile.OwnerName));
				}
				if (prevbfName.Length > 0)
				{
					prevbfName.Append('.');
				}
				prevbfName.Append(PathHelper.Bracketed(baseFile.ObjectName));

				retVal.Append(sbSelector);
				retVal.Append(prevbfName);
				retVal.Append(" ON ");

				foreach (var selField in slEnum.Current.Fields)
				{
					if (selField != slEnum.Current.Fields.First()) retVal.Append(" AND ");
					retVal.Append(bfName);
					retVal.Append('.');
					retVal.Append(PathHelper.Bracketed(selField.Name));
					retVal.Append(" = ");
					retVal.Append(prevbfName);
					retVal.Append('.');
					retVal.Append(PathHelper.Bracketed(selField.Secondary));
				}
			}

			return retVal;
		}

		/// <summary>
		/// Builds the SQL expression for one view column from its derivation. COPY reads a base
		/// column and casts only when its type differs. SUBSTR takes SUBSTRING of the base column.
		/// CONCAT nests { fn CONCAT } over two or more parts. Any other derivation is rejected. A
		/// target of type Binary is treated as Zoned for the type comparison and the null
		/// replacement.
		/// </summary>
		private StringBuilder CreateLogicalColumn(IEnumerable<SqlFileObject> baseFileList, FormatField field)
		{
			DataTypes fFieldType = field.FieldAttr.FieldType.DataType;
			if (fFieldType == DataTypes.Binary)
				fFieldType = DataTypes.Zoned;

			bool bCastRequired = false;
			bool bNullValueCorrect = false;

			int fileIndex;

			FormatFieldAttr baseField = null;
			int startIndex = 0, valLength = 0;

			var concatBaseFieldList = new List<FormatFieldAttr>();

			switch (field.Derivation.Type)
			{
				case DerivationElementConverter.DerivedType.COPY:
					var copyNode = field.Derivation.DerivedNode as CopyNode;
					fileIndex = copyNode.SourceFileIndex;
					baseField = copyNode.FieldAttr;
					break;
				case DerivationElementConverter.DerivedType.SUBSTR:
					var substrNode = field.Derivation.DerivedNode as SubstrNode;
					fileIndex = substrNode.SourceFileIndex;
					baseField = substrNode.BaseField;
					startIndex = substrNode.StartIndex;
					valLength = substrNode.Length;
					break;
				case DerivationElementConverter.DerivedType.CONCAT:
					var concatNode = field.Derivation.DerivedNode as ConcatNode;
					var cBaseFieldPairs = concatNode.Children;
					fileIndex = cBaseFieldPairs[0].BaseFileIndex; // On a concat, there is always a single base index
					concatBaseFieldList.AddRange(cBaseFieldPairs.Select(c => c.BaseField));
					break;
				default:
					throw new dgException(dgErrorNumber.dgEINVARG);
			}

			var sbColumn = new StringBuilder();
			// File index 255 leaves the column unqualified; any other index qualifies it with that
			// base's database (only if different), schema and, when a prefix exists or the file is
			// a join, table name.
			if (fileIndex != 255)
			{
				SqlFileObject currentFile =
					baseFileList.Skip(fileIndex).First();
				if (!String.Equals(DatabaseName, currentFile.DatabaseName, StringComparison.OrdinalIgnoreCase))
				{
					sbColumn.Append(PathHelper.Bracketed(currentFile.DatabaseName));
					sbColumn.Append('.');
				}
				if (!String.IsNullOrEmpty(currentFile.OwnerName))
				{
					sbColumn.Append(PathHelper.Bracketed(currentFile.OwnerName));
				}
				if (sbColumn.Length > 0)
				{
					sbColumn.Append('.');
				}
				if (sbColumn.Length > 0 || SqlFileDef.FileType == FileDefElement.FileType.join)
				{
					sbColumn.Append(PathHelper.Bracketed(currentFile.ObjectName));
					sbColumn.Append('.');
				}
			}

			var sbDerivation = new StringBuilder();

			switch (field.Derivation.Type)
			{
				case DerivationElementConverter.DerivedType.COPY:
					if (baseField.FieldType.DataType != fFieldType)
					{
						bCastRequired = true;
						sbDerivation.Append("CAST(");
					}
					sbDerivation.Append(sbColumn);
					sbDerivation.Append(PathHelper.Bracketed(baseField.Name));
					break;
				case DerivationElementConverter.DerivedType.SUBSTR:
					bCastRequired = true;
					bNullValueCorrect = true;
					sbDerivation.Append("ISNULL(CAST( SUBSTRING(");
					// A zoned source is left-padded with zeros to its precision before SUBSTRING,
					// so with precision 5 the value 42 becomes "00042" and start 2, length 3
					// yields "004".
					if (DataTypes.Zoned == baseField.FieldType.DataType)
					{
						sbDerivation.Append("REPLICATE('0', ");
						sbDerivation.Append(baseField.FieldType.Child.Precision);
						sbDerivation.Append(" - DATALENGTH(LTRIM(");
						sbDerivation.Append(sbColumn);
						sbDerivation.Append(PathHelper.Bracketed(baseField.Name));
						sbDerivation.Append("))) + LTRIM(");
						sbDerivation.Append(sbColumn);
						sbDerivation.Append(PathHelper.Bracketed(baseField.Name));
						sbDerivation.Append(')');
					}
					else
					{
						sbDerivation.Append(sbColumn);
						sbDerivation.Append(PathHelper.Bracketed(baseField.Name));
					}
					sbDerivation.Append(", ");
					sbDerivation.Append(startIndex);
					sbDerivation.Append(", ");
					sbDerivation.Append(valLength);
					sbDerivation.Append(')');
					break;
				case DerivationElementConverter.DerivedType.CONCAT:
					// A concatenation needs at least two parts.
					if (concatBaseFieldList.Count < 2)
						throw new dgException(dgErrorNumber.dgEcINVCONCAT);

					bCastRequired = true;
					bNullValueCorrect = true;
					sbDerivation.Append("ISNULL(CAST(");

					var sbConcat = new StringBuilder();
					sbConcat.Append(FormatAsChar(concatBaseFieldList.First(), sbColumn));
					foreach (var baseFieldPair in concatBaseFieldList.Skip(1))
					{
						var sbConcat2 = new StringBuilder();
						sbConcat2.Append(" { fn CONCAT(");
						sbConcat2.Append(sbConcat);
						sbConcat2.Append(", ");
						sbConcat2.Append(FormatAsChar(baseFieldPair, sbColumn));
						sbConcat2.Append(')');
						sbConcat2.Append('}');
						sbConcat = sbConcat2;
					}
					sbDerivation.Append(sbConcat);
					break;
			}

			// Cast expressions are closed with the mapped SQL type; substring and concat results
			// are also wrapped in ISNULL, with 0 for numeric targets and a single space otherwise.
			if (bCastRequired)
			{
				sbDerivation.Append(" As ");
				string sqlType;
				int length, scale, repetitions;
				sbDerivation.Append(SqlFileAttr.MapAdbTypeToDmoType(field, out sqlType, out length, out scale, out repetitions));
				sbDerivation.Append(") ");
				if (bNullValueCorrect) // Used for substrings and concatenations
				{
					if (DataTypes.Binary == fFieldType || DataTypes.Zoned == fFieldType || DataTypes.Packed == fFieldType)
						sbDerivation.Append(", 0) ");
					else
						sbDerivation.Append(", ' ') ");
				}
			}

			return sbDerivation;
		}

		/// <summary>
		/// Numeric columns are formatted with as many zeros as their precision, so precision 4
		/// renders 7 as '0007' and the concatenation keeps a fixed width; other types are used as
		/// they are.
		/// </summary>
		private string FormatAsChar(FormatFieldAttr fieldAttr, StringBuilder baseTableName)
		{
			var retVal = new StringBuilder();
			retVal.Append(baseTableName);
			retVal.Append(PathHelper.Bracketed(fieldAttr.Name));
			var dt = fieldAttr.FieldType.DataType;
			if (DataTypes.Zoned == dt || DataTypes.Packed == dt || DataTypes.Binary == dt)
			{
				var formatString = new StringBuilder();
				formatString.Append("FORMAT(");
				formatString.Append(retVal);
				formatString.Append(", N'");
				formatString.Append(new String('0', fieldAttr.FieldType.Child.Precision));
				formatString.Append("') ");
				return formatString.ToString();
			}
			return retVal.ToString();
		}

		/// <summary>
		/// Creates a view from the stored SQL statement after replacing QTEMP references with real
		/// names. The parser is told whether keys exist. The view name is bracketed without a
		/// schema, and the access path uses the first base.
		/// </summary>
		private void CreateSqlLogical(IEnumerable<SqlFileObject> baseFiles)
		{
			if (
				 IsStarUnique(PathHelper.SsToDgFileName(ObjectName, Source), IsInQtemp, Source))
			{
				ObjectName = PathHelper.DgToSsFileName(MakeUniqueName(), Source);
			}

			string statement = SqlFileDef.SqlStatement;
			statement = SimpleQtempSubstitution(statement, baseFiles);

			string sChangedStmt = SqlStmtParser.ParseStatement(statement,
																				(SqlFileDef.MaxKeyLength > 0));

			var sqlCommand = new StringBuilder("Create View ");
			sqlCommand.Append(PathHelper.Bracketed(ObjectName));
			sqlCommand.Append(" AS ");
			sqlCommand.Append(sChangedStmt);

			var sqlCmd = new ObjectCommand(this, sqlCommand.ToString(), CommandBehavior.Default,
																 CommandType.Text);
			sqlCmd.ExecNonQuery();

			SqlFileObject firstBase = baseFiles.First();
			SetAccessPath(SqlFileDef, firstBase.ObjectName, ObjectName, true);
		}

		/// <summary>
		/// Pass one finds QTEMP as a separate token followed by ".schema." or ".." and an object
		/// name ending at whitespace, and writes [db].[schema].[object] from a SqlFileObject opened
		/// on /QTEMP/object; "QTEMP..T1" becomes "[db]..[name]". Pass two strips the
		/// eight-character session prefix from each QTEMP base's name, finds that short name as a
		/// delimited token, and swaps in the full name, bracketed unless it is already preceded by
		/// [ or a double quote.
		/// </summary>
		private string SimpleQtempSubstitution(string statement, IEnumerable<SqlFileObject> baseFiles)
		{
			int startIndex = 0;
			int nextChunkStart = 0;
			const string qtemp = "QTEMP";
			const StringComparison cmp = StringComparison.OrdinalIgnoreCase;

			StringBuilder sbStmt = new StringBuilder();

			int qtempIndex;
			while (startIndex < statement.Length)
			{
				int lastPos = startIndex;
				qtempIndex = statement.IndexOf(qtemp, startIndex, cmp);
				if (-1 == qtempIndex) break;
				startIndex = qtempIndex + qtemp.Length;

				// Both neighbours must be punctuation or whitespace, so QTEMP inside a longer
				// identifier is left alone.
				if (0 < qtempIndex && !char.IsPunctuation(statement[qtempIndex - 1]) &&
					 !char.IsWhiteSpace(statement[qtempIndex - 1]))
				{
					continue;
				}
				if (startIndex < statement.Length && !char.IsPunctuation(statement[startIndex]) &&
					 !char.IsWhiteSpace(statement[startIndex]))
				{
					continue;
				}
				if (qtempIndex - lastPos <= 0 || startIndex >= (statement.Length - 2) || statement[startIndex] != '.')
					continue;

				string schemaName = String.Empty;
				int nextIndex;
				if (statement[++startIndex] != '.')
				{
					nextIndex = statement.IndexOf('.', startIndex);
					if (-1 == nextIndex) continue;
					schemaName = statement.Substring(startIndex, nextIndex - startIndex);
					startIndex = nextIndex;
				}

				++startIndex; //discard dot

				nextIndex = startIndex;
				while (nextIndex < statement.Length && !char.IsWhiteSpace(statement[nextIndex]))
				{
					++nextIndex;
				}

				string objectName = statement.Substring(startIndex, nextIndex - startIndex);
				startIndex = nextIndex;

				using (var sfo = new SqlFileObject(Connection, "/QTEMP/" + objectName, Transaction))
				{
					sbStmt.Append(statement.Substring(nextChunkStart, qtempIndex - nextChunkStart));
					nextChunkStart = startIndex;
					sbStmt.Append(PathHelper.Bracketed(sfo.DatabaseName));
					sbStmt.Append('.');
					if (0 < schemaName.Length)
					{
						sbStmt.Append(PathHelper.Bracketed(schemaName));
					}
					sbStmt.Append('.');
					sbStmt.Append(PathHelper.Bracketed(sfo.ObjectName));
				}
			}

			// Copies the text after the last replaced reference; when nothing was replaced the
			// builder stays empty and the statement is kept as given.
			if (0 < nextChunkStart && nextChunkStart < statement.Length)
			{
				sbStmt.Append(statement.Substring(nextChunkStart));
			}
			if (sbStmt.Length > 0)
			{
				statement = sbStmt.ToString();
			}

			string retStmt = statement;
			bool changeMade = false;
			foreach (SqlFileObject qtempBase in baseFiles.Where(bf => bf.IsInQtemp))
			{
				// The first eight characters of a QTEMP object name are its session tag, the same
				// prefix GetMemberNames strips.
				string mapOffset = qtempBase.ObjectName.Substring(8);

				startIndex = 0;
				while (startIndex < retStmt.Length)
				{
					qtempIndex = retStmt.IndexOf(mapOffset, startIndex, cmp);

					if (-1 == qtempIndex) break;

					bool bQuotedString = true;

					startIndex = qtempIndex + mapOffset.Length;

					// The table name must be delimited by punctuation or white space on both sides
					if (0 < qtempIndex)
					{
						if (!char.IsPunctuation(retStmt[qtempIndex - 1]) && !char.IsWhiteSpace(retStmt[qtempIndex - 1]))
							continue;
						if (retStmt[qtempIndex - 1] == '[' || retStmt[qtempIndex - 1] == '"')
							bQuotedString = false;
					}
					if (startIndex < retStmt.Length && !char.IsPunctuation(retStmt[startIndex]) && !char.IsWhiteSpace(retStmt[startIndex]))
						continue;

					string mapName = qtempBase.ObjectName;

					startIndex += 8;
					if (bQuotedString)
					{
						mapName = PathHelper.Bracketed(mapName);
						startIndex += 2;
					}

					var repString = new StringBuilder();
					repString.Append(retStmt.Substring(0, qtempIndex));
					repString.Append(mapName);
					repString.Append(retStmt.Substring(qtempIndex + mapOffset.Length));
					retStmt = repString.ToString();
					changeMade = true;
				}
			}

			// Returns the pass-one result when pass two found nothing to map.
			if (!changeMade) return statement;

			return retStmt;
		}

		#endregion

		#region Public Needed

		/// <summary>
		/// Double-checked lazy creation: a first lock-free TryGetTarget, then a second check under
		/// the CreationAttr lock, so concurrent callers share one instance built from this object.
		/// </summary>
		public SqlCreationAttr SqlCreationAttributes
		{
			get
			{
				SqlCreationAttr retVal;
				if (m_creationAttr.TryGetTarget(out retVal))
					return retVal;

				lock (ClientLock(LockKind.CreationAttr))
				{
					// another thread might have already created it while we were
					// waiting to lock - check again
					if (!m_creationAttr.TryGetTarget(out retVal))
					{
						retVal = new SqlCreationAttr(this);
						m_creationAttr.SetTarget(retVal);
					}
					return retVal;
				}
			}
			private set
			{
				lock (ClientLock(LockKind.CreationAttr))
					this.SetStrongReference(m_creationAttr, value);
			}
		}

		public XmlDocument CreationAttributes
		{
			get
			{
				return SqlCreationAttributes.XDoc;
			}
			set
			{
				// Assigning null clears the cached creation attributes; otherwise the document is
				// wrapped in a new SqlCreationAttr.
				SqlCreationAttributes = (value == null) ? null : new SqlCreationAttr(value);
			}
		}

		/// <summary>
		/// Each call parses the cached XML into a new SqlPrintCreateAttr, so changes to the
		/// returned object don't touch the cache.
		/// </summary>
		private static PrintCreateAttr GetPrintCreateAttrFromXml(XmlDocument doc)
		{
			using (var sr = new StringReader(doc.OuterXml))
			using (XmlReader xr = XmlReader.Create(sr))
			{
				PrintCreateAttr retVal = NewEmptyPrintCreateAttr();
				retVal.ReadXml(xr);
				return retVal;
			}
		}

		private static PrintCreateAttr NewEmptyPrintCreateAttr()
		{
			return new SqlPrintCreateAttr();
		}

		/// <summary>
		/// Uses the cached XML when present. Otherwise, under the PrintCreateAttr lock, it reads
		/// the binary attributes row, builds a SqlPrintCreateAttr with the OLE flag taken from the
		/// subtype, and serializes it into a new document. It then caches that document weakly and
		/// returns a parsed copy.
		/// </summary>
		private PrintCreateAttr EnsurePrintCreateAttr(out XmlDocument doc)
		{
			if (m_printCreateAttr.TryGetTarget(out doc))
				return GetPrintCreateAttrFromXml(doc);

			lock (ClientLock(LockKind.PrintCreateAttr))
			{
				if (m_printCreateAttr.TryGetTarget(out doc))
					return GetPrintCreateAttrFromXml(doc);

				string sqlCommand = SqlPrintFileAdapter.GetPrintAttrQuery(this);

				var printAttrCmd = new ObjectCommand(this, sqlCommand, CommandBehavior.SingleRow,
															   CommandType.Text);

				// The subtype is read once outside the reader callback.
				var subType = AdgSubType;

				SqlPrintCreateAttr tempPrtCrtAtr = printAttrCmd.ExecFunction(
					 rdr =>
					 {
						 using (BinaryReader binReader = SqlPrintFileAdapter.GetBinaryReader(rdr))
						 {
							 bool olePrint = (subType == AdgSubTypes.OlePrint);
							 return new SqlPrintCreateAttr(binReader, olePrint);
						 }
					 });

				var sb = new StringBuilder();
				using (XmlWriter xw = XmlWriter.Create(sb))
				{
					tempPrtCrtAtr.WriteXml(xw);
				}

				doc = SchemaNamespace.CreateSecureDoc();
				using (TextReader tr = new StringReader(sb.ToString()))
				{
					using (XmlReader xr = XmlReader.Create(tr))
					{
						doc.Load(xr);
					}
				}

				m_printCreateAttr.SetTarget(doc);
				return GetPrintCreateAttrFromXml(doc);
			}
		}

		public PrintCreateAttr ConstructEmptyPrintCreateAttr()
		{
			return NewEmptyPrintCreateAttr();
		}

		public PrintCreateAttr PrintCreationAttr
		{
			get
			{
				XmlDocument doc;
				return EnsurePrintCreateAttr(out doc);
			}
			// Stores the value as XML, not the object itself, so later gets return parsed copies
			// of this state.
			set
			{
				lock (ClientLock(LockKind.PrintCreateAttr))
				{
					var sb = new StringBuilder();
					using (XmlWriter xw = XmlWriter.Create(sb))
					{
						value.WriteXml(xw);
					}

					XmlDocument xdoc = SchemaNamespace.CreateSecureDoc();
					using (TextReader tr = new StringReader(sb.ToString()))
					{
						using (XmlReader xr = XmlReader.Create(tr))
						{
							xdoc.Load(xr);
						}
					}

					this.SetStrongReference(m_printCreateAttr, xdoc);
				}
			}
		}


		public void ReadDefinition(XmlReader reader)
		{
			m_helper.ReadDefinition(reader);
		}

		public void WriteDefinition(XmlWriter writer)
		{
			Definition.DocumentElement.WriteTo(writer);
		}

		public void ReadCreationAttributes(XmlReader reader)
		{
			m_helper.ReadCreationAttributes(reader);
		}

		public void WriteCreationAttributes(XmlWriter writer)
		{
			m_helper.WriteCreationAttributes(writer);
		}


		/// <summary>
		/// Base content is read first, then the helper, which may fill the member cache.
		/// </summary>
		internal override void ReadXmlContent(XmlReader reader, ReadXmlContext ctx)
		{
			base.ReadXmlContent(reader, ctx);

			m_helper.ReadXmlContent(reader, ctx, ref m_aMembers);
		}

		/// <summary>
		/// Stops when the base rejects the element. Otherwise the helper supplies subtype and
		/// object id, and the object attributes are rebuilt with SqlType 'T' for a physical file
		/// and 'V' for anything else.
		/// </summary>
		internal override bool ReadXmlAttributes(XmlReader reader, string newName, ReadXmlContext ctx)
		{
			if (!base.ReadXmlAttributes(reader, newName, ctx))
				return false;

			int objId = 0;
			AdgSubTypes subType = AdgSubTypes.Unknown;

			bool ret = m_helper.ReadXmlAttributes(reader, ctx, ref subType, ref objId);

			m_objectAttr = new ObjectAttr { ObjectID = objId, SubType = subType, SqlType = subType == AdgSubTypes.Physical ? 'T' : 'V' };

			return ret;
		}

		internal override void WriteXmlAttributes(XmlWriter writer, WriteXmlContext ctx)
		{
			base.WriteXmlAttributes(writer, ctx);

			m_helper.WriteXmlAttributes(writer, ctx);
		}

		internal override void WriteXmlContent(XmlWriter writer, WriteXmlContext ctx)
		{
			base.WriteXmlContent(writer, ctx);

			m_helper.WriteXmlContent(writer, ctx);
		}


		public bool HasKeys
		{
			get
			{
				return m_helper.HasKeys;
			}
		}

		public ShareTypes ShareType
		{
			get
			{
				return m_helper.ShareType;
			}
		}

		public int FileWaitTime
		{
			get
			{
				return m_helper.FileWaitTime;
			}
		}

		public int RecordWaitTime
		{
			get
			{
				return m_helper.RecordWaitTime;
			}
		}

		public bool ReuseDeleted
		{
			get
			{
				return m_helper.ReuseDeleted;
			}
		}

		public int RecordLength
		{
			get
			{
				return m_helper.RecordLength;
			}
		}

		public IEnumerable<string> ReferencedFields
		{
			get
			{
				return m_helper.ReferencedFields;
			}
		}

		public string ReferenceFieldsFilePath
		{
			get
			{
				return m_helper.ReferenceFieldsFilePath;
			}
		}

		/// <summary>
		/// Not supported for this file type.
		/// </summary>
		public void RepairFile(RepairOptions repairOptions, AdgObserver observer)
		{
			throw new dgException(dgErrorNumber.dgENOTIMPL);
		}

		public IFileObject Copy(string targetDir, string newName)
		{
			throw new dgException(dgErrorNumber.dgENOTIMPL);
		}

		/// <summary>
		/// Runs INSERT INTO target SELECT * FROM source inside UseConnection; a count of 10 becomes
		/// "SELECT TOP (10) *", while 0 and -1 copy every row.
		/// </summary>
		public void copyTable(SqlMember srcMemberObject, SqlMember newMemberObject, int cRecords)
		{
			UseConnection(cn =>
			{
				string sqlCommand = "";
				if (cRecords != 0 && cRecords != -1)
				{ sqlCommand = String.Format("TOP ({0})", cRecords); }

				sqlCommand = " INSERT INTO " + newMemberObject.SqlName + " SELECT " + sqlCommand
								 + " * FROM " + srcMemberObject.SqlName;

				var sqlCmd = new SingleDatabaseCommand(this.SqlSession, null, sqlCommand, CommandBehavior.SingleResult, CommandType.Text);
				sqlCmd.ExecNonQuery(cn.Canceler);
			});
		}

		/// <summary>
		/// Only plain row copies are accepted: a target directory is required, and copying by RRN,
		/// creating the target and field mapping are all rejected. Trailing separators are trimmed,
		/// so "LIB/" and "NEW" give "LIB/NEW". Rows are copied only when cRecords is nonzero, and a
		/// new FileObject for the target path is returned.
		/// </summary>
		public IFileObject CopyData(string targetDir, string newName, string srcMember, string newMember,
											 CopyDataOptions options, int fromRRN, int toRRN, int cRecords)
		{
			if (String.IsNullOrWhiteSpace(targetDir))
			{
				throw new dgException(dgErrorNumber.dgEmINVFOP, new ArgumentException("Target Directory is required.", nameof(targetDir)));
			}

			if (options.HasFlag(CopyDataOptions.ByRRN))
			{
				throw new dgException(dgErrorNumber.dgEmINVFOP, new ArgumentException("Cannot copy data by RRN.", nameof(options)));
			}

			if (options.HasFlag(CopyDataOptions.CreateFile))
			{
				throw new dgException(dgErrorNumber.dgEmINVFOP, new ArgumentException("DG Linear does not support creating target file.", nameof(options)));
			}

			if ((options & (CopyDataOptions.MapFieldsByIndex | CopyDataOptions.MapFieldsWithDrop |
									  CopyDataOptions.MapFields)) != 0)
			{
				throw new dgException(dgErrorNumber.dgEmINVFOP, new ArgumentException("DG Linear does not support mapping fields.", nameof(options)));
			}

			targetDir = targetDir.TrimEnd('/', '\\');
			string newFilePath = targetDir + "/" + newName;
			using (var srcMemberObject = new SqlMember(Connection, (m_pathname + "/" + srcMember), this.MemberMode,
												 Transaction))
			using (var newFileObject = new SqlFileObject(Connection, newFilePath, Transaction))
			using (var newMemberObject = new SqlMember(Connection, (newFilePath + "/" + newMember),
												 newFileObject.MemberMode, Transaction))
			{
				if (cRecords != 0)
				{
					copyTable(srcMemberObject, newMemberObject, cRecords);
				}
			}

			return new FileObject(Connection, newFilePath);
		}

		#region File Attributes

		/// <summary>
		/// Each cache has its own lock kind; _ReservedLast is only the count used to size m_locks.
		/// </summary>
		private enum LockKind { CreationAttr, FileAttr, FileDef, PrintCreateAttr, Members, _ReservedLast }

		private object ClientLock(LockKind kind)
		{
			return m_locks[(int)kind];
		}



		/// <summary>
		/// Double-checked lazy load held in a strong field. It is built once under Prepare/Complete
		/// and the FileAttr lock, and nothing here clears it.
		/// </summary>
		public CYRIVO.DataGate.Common.FileAttr FileAttr
		{
			get
			{
				FileAttr retVal = m_fileAttr;
				if (null == retVal)
				{
					lock (ClientLock(LockKind.FileAttr))
					{
						if (null == (retVal = m_fileAttr))
						{
							try
							{
								Prepare();
								m_fileAttr = retVal = GetFileAttr();
							}
							finally
							{
								Complete();
							}
						}
					}
				}
				return retVal;
			}
		}

		/// <summary>
		/// Builds file attributes from three catalog queries. The first gives the type code (1
		/// physical, 2 SQL logical, 3 join, anything else unknown) and an optional table id. The
		/// second gives the columns and the third the key columns. Print files take their
		/// attributes from the definition instead. Field reference files are rejected.
		/// </summary>
		private FileAttr GetFileAttr()
		{
			if (IsFieldRefFile) throw new dgException(dgErrorNumber.dgEqINVOPFIELDREF);

			int? tableID = null;
			FileAttr fileAttr = new FileAttr();
			ObjectCommand cmdInit = new ObjectCommand(this, SqlScript.FileTypeAndId, CommandBehavior.SingleRow, CommandType.Text);
			cmdInit.AddInputParameter("@FileName", ObjectName);
			cmdInit.AddInputParameter("@Schema", OwnerNameOrDbo);

			cmdInit.Exec(rdr =>
			{
				// A missing first row means the object was not found by the type-and-id query.
				if (!rdr.Read())
					throw new dgException(dgErrorNumber.dgEqEXECUTION);
				switch (rdr.GetInt32(0))
				{
					case 1:
						fileAttr.FileType = AdgSubTypes.Physical;
						break;
					case 2:
						fileAttr.FileType = AdgSubTypes.SqlLogical;
						break;
					case 3:
						fileAttr.FileType = AdgSubTypes.Join;
						break;
					default:
						fileAttr.FileType = AdgSubTypes.Unknown;
						break;
				}

				if (!rdr.IsDBNull(1))
				{
					tableID = rdr.GetInt32(1);
				}

				fileAttr.FormatAttrs = new FormatAttr[1];
			});

			if (AdgSubType == AdgSubTypes.NetPrint || AdgSubType == AdgSubTypes.OlePrint)
			{
				GetPrintFileAttr(fileAttr);
				return fileAttr;
			}

			List<FieldAttr> aFields = new List<FieldAttr>();
			List<FieldAttr> aStatusFields = new List<FieldAttr>();
			List<FieldAttr> aVarlenFields = new List<FieldAttr>();

			FormatAttr formatAttr = new FormatAttr
			{
				Name = "R" + ObjectName,
				PrintFields = System.Array.Empty<PrintFieldAttr>()
			};

			// Columns are looked up by table id for a physical file and by this object's id for a
			// view.
			int sqlQueryArg = (fileAttr.FileType == AdgSubTypes.Physical) ? tableID.Value : ObjectID;

			var cmdCols = new ObjectCommand(this, SqlScript.FormatAttributes, CommandBehavior.Default, CommandType.Text);
			cmdCols.AddInputParameter("@ObjId", sqlQueryArg.ToString(NumberFormatInfo.InvariantInfo));
			cmdCols.Exec(rdr =>
			{
				int nFldNdx = 0;

				while (rdr.Read())
				{
					bool isVarLen = false;
					FieldUsages fieldFlags = FieldUsages.BOTH;
					// Column order per row: name, a value passed to the type mapper, SQL type,
					// precision, scale, length, nullable, identity, browsable.
					bool isNullable = !rdr.IsDBNull(6) && rdr.GetBoolean(6);

					FieldAttr field = new FieldAttr();

					field.name = (rdr.GetString(0));

					string aVal = rdr.GetString(1);
					string sqlType = rdr.GetString(2);
					short precision = rdr.GetInt16(3);

					short scale = rdr.IsDBNull(4) ? (short)0 : (short)rdr.GetByte(4);
					int length = rdr.IsDBNull(5) ? 0 : rdr.GetByte(5);

					FieldType fieldType;
					try
					{
						bool mappedNullable;
						SqlFileAttr.MapDmoTypeToAdbType(field.name, aVal, sqlType, precision, scale, length, nFldNdx, isNullable, out fieldType, out isVarLen, out mappedNullable);
						field.fieldType = fieldType;
					}
					catch (dgException)
					{
						// When the third column fails to map and the first two match the layout
						// CreatePrintFile writes, the table is reported as a print file rather
						// than as a mapping error.
						if (nFldNdx == 2)
						{
							FieldAttr firstField = aFields[0];
							FieldAttr secondField = aFields[1];
							if (firstField.name == "CyrivoPrintFile" && firstField.fieldType.DataType == DataTypes.Integer &&
								 firstField.fieldType.ByteLength == 4 && secondField.name == "Attributes" && secondField.fieldType.DataType == DataTypes.Hex &&
								 secondField.fieldType.ByteLength == 256 && field.name == "FileDef")
								throw new dgException(dgErrorNumber.dgEPRINT);
						}
						throw;
					}

					field.dbLength = field.fieldType.ByteLength;
					field.ordinal = nFldNdx;
					// Offsets accumulate in column order, so a field's valOffset is the total byte
					// length of the fields before it.
					field.valOffset = formatAttr.DbRecordDataLength;
					field.fieldLength = field.dbLength;

					var isIdentity = !rdr.IsDBNull(7) && rdr.GetBoolean(7);
					var isBrowsable = !rdr.IsDBNull(8) && rdr.GetBoolean(8);
					// Identity, browsable and timestamp columns, and every column of a join view,
					// are marked input-only because they can't be written.
					if (isIdentity || isBrowsable || (0 == String.Compare(sqlType, "timestamp", StringComparison.Ordinal)) || fileAttr.FileType == AdgSubTypes.Join)
						fieldFlags = FieldUsages.INPUT;

					if (isVarLen)
						fieldFlags |= FieldUsages.VARLEN;
					if (isNullable)
						fieldFlags |= FieldUsages.NULLS;
					DecNumZPRep decNumZPRep = null;
					if (field.fieldType.DataType == DataTypes.Packed || field.fieldType.DataType == DataTypes.Zoned)
					{
						decNumZPRep = DecNumZPRep.Default;
					}
					field.zpNumericFormat = decNumZPRep;

					field.fieldUsage = new BitVector32((int)fieldFlags);

					aFields.Add(field);

					if (field.fieldUsage[StatusBit])
					{
						aStatusFields.Add(field);
					}
					if (field.fieldUsage[VarlenBit])
					{
						aVarlenFields.Add(field);
					}

					formatAttr.DbRecordDataLength += field.fieldType.ByteLength;
					formatAttr.RecordDataLength += field.fieldLength;

					nFldNdx++;
				}

				FieldRefs fieldRefs = new FieldRefs
				{
					Fields = aFields.ToArray(),
					StatusFields = aStatusFields.ToArray(),
					VarlenFields = aVarlenFields.ToArray()
				};
				formatAttr.Record = fieldRefs;

				formatAttr.FormatID = FormatSHA.GetFormatID(formatAttr);

				// Each status and each varlen field adds an int to the full record, so 100 data
				// bytes with 2 status fields and 1 varlen field give 100 + 8 + 4 = 112.
				formatAttr.FullRecordLength = formatAttr.RecordDataLength +
										(fieldRefs.StatusFields.Length * sizeof(int)) +
										(fieldRefs.VarlenFields.Length * sizeof(int));

				fileAttr.FormatAttrs = new FormatAttr[1];
				fileAttr.FormatAttrs[0] = formatAttr;

				fileAttr.MaxFieldCount = nFldNdx;
				fileAttr.MaxRecStatusFieldCount = fieldRefs.StatusFields.Length;
				fileAttr.MaxRecVarlenFieldCount = fieldRefs.VarlenFields.Length;
				fileAttr.MaxFullRecordLength = formatAttr.FullRecordLength;
				fileAttr.MaxRecordDataLength = formatAttr.DbRecordDataLength;
			});

			// The field lists are reused to collect key fields.
			aFields.Clear();
			aStatusFields.Clear();
			aVarlenFields.Clear();
			List<KeyUsages> aKeyUsages = new List<KeyUsages>(aFields.Count);

			if (tableID.HasValue)
			{
				var cmdKeys = new ObjectCommand(this, SqlScript.KeyAttributes, CommandBehavior.Default, CommandType.Text);

				cmdKeys.AddInputParameter("@MainTableObjId", tableID.Value);
				// The key index is looked up by a fixed prefix plus the object name; a key column
				// missing from the format aborts the load.
				cmdKeys.AddInputParameter("@IndexName", "CYRIVO_KEY_" + ObjectName);

				cmdKeys.Exec(rdr =>
				{
					int nKeyNdx = 0;

					while (rdr.Read())
					{
						FieldAttr attr = formatAttr.GetFieldAttr(rdr.GetString(0), false);
						if (attr == null)
						{
							throw new dgException(dgErrorNumber.dgEqEXECUTION);
						}

						// Key fields are copies, so setting the key ordinal and offset leaves the
						// record field unchanged.
						attr = attr.Copy();

						attr.ordinal = nKeyNdx;
						attr.valOffset = formatAttr.DbKeyLength;

						formatAttr.FullKeyLength += attr.fieldLength;
						formatAttr.DbKeyLength += attr.dbLength;

						aFields.Add(attr);

						if (attr.fieldUsage[StatusBit])
						{
							aStatusFields.Add(attr);
						}
						if (attr.fieldUsage[VarlenBit])
						{
							aVarlenFields.Add(attr);
						}
						// The second key column chooses DESCEND when true and ASCEND when false.
						aKeyUsages.Add(rdr.GetBoolean(1) ? KeyUsages.DESCEND : KeyUsages.ASCEND);
						nKeyNdx++;
					}
				});
			}

			formatAttr.KeyLength = formatAttr.FullKeyLength;

			FieldRefs fieldRefs1 = new FieldRefs
			{
				Fields = aFields.ToArray(),
				StatusFields = aStatusFields.ToArray(),
				VarlenFields = aVarlenFields.ToArray()
			};

			formatAttr.Key = fieldRefs1;
			formatAttr.KeyUsages = aKeyUsages.ToArray();

			fileAttr.MaxFullKeyLength = formatAttr.FullKeyLength;
			fileAttr.MaxKeyDataLength = formatAttr.DbKeyLength;
			fileAttr.CommonKeyLength = formatAttr.DbKeyLength;
			fileAttr.MaxKeyStatusFieldCount = fieldRefs1.StatusFields.Length;
			fileAttr.MaxKeyVarlenFieldCount = fieldRefs1.VarlenFields.Length;

			return fileAttr;
		}

		/// <summary>
		/// Builds print-file attributes from the XML definition instead of the catalog. User data
		/// is read only when there is more than one def entry, keyed case-insensitively and
		/// skipping empty names. Each format's recognized print properties are copied and flagged
		/// in PropsGiven. Its fields are laid out by definition length, with offsets accumulating
		/// in order.
		/// </summary>
		private void GetPrintFileAttr(FileAttr attr)
		{
			if (AdgSubType != AdgSubTypes.NetPrint && AdgSubType != AdgSubTypes.OlePrint)
				return;

			XmlDocument xdoc = this.Definition;
			XPathNavigator xnav = xdoc.CreateNavigator();
			XmlNamespaceManager nsmgr = new XmlNamespaceManager(xdoc.NameTable);

			nsmgr.AddNamespace("fd", "http://schema.cyrivo.com/DataGate/FileDef");
			XPathNodeIterator iter = xnav.Select("/fd:fileDef/fd:defTable/fd:def", nsmgr);
			if (iter.Count > 1)
			{
				// User Data...
				attr.PrintUserData = new Hashtable(iter.Count, StringComparer.InvariantCultureIgnoreCase);

				while (iter.MoveNext())
				{
					XPathNavigator li = iter.Current;
					string key = li.GetAttribute("name", string.Empty);
					// NB: data may be ""
					string data = li.GetAttribute("data", string.Empty);
					if (!string.IsNullOrEmpty(key))
						attr.PrintUserData.Add(key, data);
				}
			}

			nsmgr.AddNamespace("fmt", "http://schema.cyrivo.com/DataGate/Format");
			nsmgr.AddNamespace("fld", "http://schema.cyrivo.com/DataGate/Field");
			nsmgr.AddNamespace("fldatr", "http://schema.cyrivo.com/DataGate/FieldTypeAttr");
			iter = xnav.Select("/fd:fileDef/fmt:format", nsmgr);
			var formatAttrs = new FormatAttr[iter.Count];
			var formatProps = new FormatProp[iter.Count];

			for (int i = 0; i < formatAttrs.Length; ++i)
			{
				iter.MoveNext();
				XmlElement element = iter.Current.UnderlyingObject as XmlElement;
				FormatDef formatDef = new FormatDef(element.ParentNode, element, null, false);
				FormatProp prop = new FormatProp();
				foreach (var entry in formatDef.PrintProps.Props)
				{
					switch (entry.Key)
					{
						case PrintProps.PropsBits.startPage:
							prop.NewPageStart = (bool)entry.Value;
							break;
						case PrintProps.PropsBits.endPage:
							prop.EndPage = (bool)entry.Value;
							break;
						case PrintProps.PropsBits.height:
							prop.Height = int.Parse((string)entry.Value, System.Globalization.NumberFormatInfo.InvariantInfo);
							break;
						case PrintProps.PropsBits.width:
							prop.Width = int.Parse((string)entry.Value, System.Globalization.NumberFormatInfo.InvariantInfo);
							break;
						case PrintProps.PropsBits.skipToBefore:
							prop.SkipToBefore = int.Parse((string)entry.Value, System.Globalization.NumberFormatInfo.InvariantInfo);
							break;
						case PrintProps.PropsBits.skipToAfter:
							prop.SkipToAfter = int.Parse((string)entry.Value, System.Globalization.NumberFormatInfo.InvariantInfo);
							break;
						default:
							// Unrecognized properties are skipped without setting a PropsGiven
							// bit.
							continue;
					}
					// The property key itself is the bit value that is OR'ed into PropsGiven.
					prop.PropsGiven = new BitVector32(prop.PropsGiven.Data | (int)entry.Key);
				}
				formatProps[i] = prop;

				var prAttr = new FormatAttr
				{
					Name = formatDef.Name,
					FormatID = formatDef.FormatID.AsBytes
				};

				int nFields = formatDef.FieldCollection.Count;
				var aFields = new FieldAttr[nFields];
				var aStatusFields = new List<FieldAttr>(nFields);
				var aVarlenFields = new List<FieldAttr>(nFields);
				PrintFieldAttr[] printFieldAttrs = new PrintFieldAttr[nFields];

				var flEnumer = formatDef.FieldCollection.Fields.GetEnumerator();
				for (int j = 0; j < nFields; ++j)
				{
					flEnumer.MoveNext();
					FormatField fieldDef = flEnumer.Current;

					var attrField = new FieldAttr
					{
						name = fieldDef.FieldAttr.Name,
						ordinal = j,
						fieldUsage = new BitVector32((int)(fieldDef.FieldUsage.Value)),
						dbLength = fieldDef.Length,
						fieldLength = fieldDef.Length,
						valOffset = prAttr.RecordDataLength
					};

					prAttr.RecordDataLength += attrField.fieldLength;

					FormatFieldTypeChild ffTypeProps = fieldDef.FieldAttr.FieldType.Child;
					PrintFieldAttr printAttr;
					attrField.fieldType = SqlFileAttr.FromXml(attrField, ffTypeProps, out printAttr);
					// A field without print attributes makes the whole format invalid.
					printFieldAttrs[j] = printAttr ??
						throw new dgException(dgErrorNumber.dgEaBADFRMT);

					aFields[j] = attrField;

					if (attrField.fieldUsage[VarlenBit])
						aVarlenFields.Add(attrField);
					if (attrField.fieldUsage[StatusBit])
						aStatusFields.Add(attrField);
				}

				prAttr.PrintFields = printFieldAttrs;
				prAttr.Record = new FieldRefs { Fields = aFields, StatusFields = aStatusFields.ToArray(), VarlenFields = aVarlenFields.ToArray() };
				// For print formats, the database and full record lengths are the same value: data
				// length plus an int per status and varlen field.
				prAttr.DbRecordDataLength = prAttr.FullRecordLength = prAttr.RecordDataLength + (aStatusFields.Count * sizeof(int)) + (aVarlenFields.Count * sizeof(int));

				formatAttrs[i] = prAttr;
			}

			attr.FormatAttrs = formatAttrs;
			attr.FormatProps = formatProps;
		}

		public XmlDocument PrintCreationAttributes
		{
			get
			{
				XmlDocument doc;
				EnsurePrintCreateAttr(out doc);
				return doc;
			}
			set
			{
				lock (ClientLock(LockKind.PrintCreateAttr))
					this.SetStrongReference(m_printCreateAttr, value);
			}
		}

		#endregion

		public AdgDataSet GetAdgDataSet(DataSetOptions opts)
		{
			try
			{
				Prepare();
				// The data set is built from the cached FileAttr, with an XML namespace derived
				// from the URI-escaped path, so "/LIB/F" is embedded as "%2FLIB%2FF".
				return new GenericSqlDataSet(m_pathname, FileAttr, opts)
				{
					Namespace = "http://www.tempuri.org/" + Uri.EscapeDataString(m_pathname) + ".xsd"
				};
			}
			finally
			{
				Complete();
			}
		}

		public XmlFileDef GetFileDefinitionObject()
		{
			return new CYRIVO.DataGate.Common.XmlFileDef(SqlFileDef);
		}

		public void InspectFile(InspectFileParts parts, InspectFileOutput output, out int ErrorCount, AdgObserver observer)
		{
			throw new dgException(dgErrorNumber.dgENOTIMPL);
		}

		/// <summary>
		/// A field reference file has no members and a single-member file always reports 1; only
		/// multi-member files query the database, and an empty result is reported as a syntax
		/// error.
		/// </summary>
		public int MemberCount
		{
			get
			{
				try
				{
					Prepare();

					if (IsFieldRefFile)
						return 0;

					if (MemberMode != SqlMemberMode.MultiMember)
						return 1;

					ObjectCommand cmdCount = new ObjectCommand(this, SqlScript.MemberCount,
													 CommandBehavior.SingleRow, CommandType.Text);
					cmdCount.AddInputParameter("@UFN", ObjectName);
					return cmdCount.ExecFunction(rdr =>
					{
						if (!rdr.HasRows) throw new dgException(dgErrorNumber.dgEqINVSQLSYN);
						rdr.Read();
						return rdr.GetInt32(0);
					});
				}
				finally
				{
					Complete();
				}
			}
		}

		private List<string> GetMemberNames()
		{
			var retVal = new List<string>();
			try
			{
				Prepare();

				if (IsFieldRefFile || AdgSubType == AdgSubTypes.NetPrint ||
					 AdgSubType == AdgSubTypes.OlePrint)
					return retVal;

				if (m_helper.DatabaseSupportsMultiMember == false || MemberMode != SqlMemberMode.MultiMember)
				{
					string singleName = ObjectName;
					if (IsInQtemp)
					{
						singleName = singleName.Substring(8);
					}

					retVal.Add(PathHelper.SsToDgFileName(singleName, Source));

					return retVal;
				}


				int sessionID = -1;
				if (IsInQtemp)
				{
					sessionID = Source.GetSessionID(this.GetTransactedCommand);
				}

				var sqlCommand = SqlScript.MemberNames;

				ObjectCommand cmdNames = new ObjectCommand(this, sqlCommand, CommandBehavior.SingleResult, CommandType.Text);
				cmdNames.AddInputParameter("@UFN", ObjectName);

				cmdNames.Exec(rdr =>
				{
					while (rdr.Read())
					{
						string s = rdr.GetString(0);
						if (IsInQtemp)
						{
							int n;
							if (!IsValidQtempName(s, out n) || (n != sessionID))
								continue;
							// strip out the session header
							s = s.Substring(8);
						}

						if (s.Length < ObjectName.Length + 2 || !s.StartsWith(ObjectName, StringComparison.OrdinalIgnoreCase) ||
							 ('#' != s[ObjectName.Length]))
							throw new dgException(dgErrorNumber.dgEmINVMEMBNAME, new ArgumentException(s));

						retVal.Add(PathHelper.SsToDgFileName(s.Substring(ObjectName.Length + 1), Source));
					}
				});
			}
			finally
			{
				Complete();
			}
			return retVal;
		}

		private IEnumerable<SqlMember> GetNoncachedMembers()
		{
			// The names are read in advance so that enumeration can create
			// the members without holding a reader open.
			List<string> lNames = GetMemberNames();
			// Select is lazy: each enumeration constructs new SqlMember objects, which the caller
			// must dispose.
			return lNames.Select(n => (new SqlMember(Connection, ToString() + "/" + n, MemberMode, Transaction)));
		}

		public IEnumerable<IMember> MemberObjects
		{
			get
			{
				// Double-checked like the other caches, but held strongly once loaded.
				IEnumerable<IMember> retVal = m_aMembers;
				if (null == retVal)
				{
					lock (ClientLock(LockKind.Members))
					{
						if (null != m_aMembers)
							retVal = m_aMembers;
						else
							m_aMembers = (IMember[])(retVal = GetNoncachedMembers().ToArray());

					}
				}
				return retVal;
			}
		}

		public override IEnumerable<IAdgObject> ChildObjects
		{
			get
			{
				return MemberObjects;
			}
		}

		/// <summary>
		/// Field reference files are never removed here. A single-member file drops just its own
		/// object, while a multi-member file removes each member first.
		/// </summary>
		public override void Remove()
		{
			if (IsFieldRefFile) return;

			UseConnection(cn =>
						  {
							  if (MemberMode != SqlMemberMode.MultiMember)
							  {
								  base.Remove();
								  return;
							  }

							  RemoveMultiMbrStyle();
						  });
		}

		/// <summary>
		/// Members and then the file are removed inside one transaction, so a failure restores all
		/// of them; each member is disposed right after its removal.
		/// </summary>
		void RemoveMultiMbrStyle()
		{
			using (new Transactor(this, "RemoveMultiMbrStyle"))
			{
				try
				{
					foreach (SqlMember member in this.GetNoncachedMembers())
					{
						using (member)
						{
							member.Remove();
						}
					}

					// File
					base.Remove();

					Transaction.Commit();
				}
				catch
				{
					Transaction.Rollback();
					throw;
				}
			}
		}

		/// <summary>
		/// Member names are read before the rename, so the query still matches the old file name.
		/// Then the table or view is renamed, ObjectName updated, and each member repointed to the
		/// new file and renamed to its own base name. The base rename finishes the job in the same
		/// transaction, and the member objects are disposed in finally.
		/// </summary>
		public override void Rename(string newName)
		{
			UseConnection(cn =>
						  {
							  using (new Transactor(this, "Rename"))
							  {
								  IEnumerable<SqlMember> members = Enumerable.Empty<SqlMember>();

								  try
								  {
									  if (MemberMode == SqlMemberMode.MultiMember)
										  members = GetNoncachedMembers();

									  RenameTableOrView(newName);

									  ObjectName = PathHelper.DgToSsFileName(newName, Source);

									  foreach (var sqlMbr in members)
									  {
										  sqlMbr.SetProperty("CYRIVO_FileOrMember", ObjectName);

										  sqlMbr.Rename(sqlMbr.Basename);
									  }

									  // would nest transaction, so just call base
									  base.Rename(newName);
									  Transaction.Commit();

								  }
								  catch
								  {
									  Transaction.Rollback();
									  throw;
								  }
								  finally
								  {
									  foreach (SqlMember d in members)
									  {
										  using (d)
										  {
										  }
									  }
								  }
							  }
						  });
		}

		/// <summary>
		/// Double-checked, weakly cached definition extracted from the database into a new secure
		/// document on first use or after collection.
		/// </summary>
		public SqlFileDefInfo SqlFileDef
		{
			get
			{
				SqlFileDefInfo retVal;
				if (m_dbFileDefinition.TryGetTarget(out retVal))
					return retVal;

				lock (ClientLock(LockKind.FileDef))
				{
					if (m_dbFileDefinition.TryGetTarget(out retVal))
						return retVal;

					XmlDocument xdoc = SchemaNamespace.CreateSecureDoc();
					retVal = new SqlFileDefInfo(xdoc);
					retVal.Extract(this, null);
					xdoc.AppendChild(xdoc.CreateXmlDeclaration("1.0", String.Empty, String.Empty));
					retVal.CreateFileDef();
					m_dbFileDefinition.SetTarget(retVal);
					return retVal;
				}
			}
		}

		/// <summary>
		/// Reads the stored print file definition through a data link adapter over the query
		/// result.
		/// </summary>
		public XmlDocument SqlPrintFileDef
		{
			get
			{
				XmlDocument retVal;
				if (m_printFileDefinition.TryGetTarget(out retVal))
					return retVal;

				lock (ClientLock(LockKind.FileDef))
				{
					if (m_printFileDefinition.TryGetTarget(out retVal))
						return retVal;

					retVal = SchemaNamespace.CreateSecureDoc();
					DataLink.NetFileDef dlFileDef = new DataLink.NetFileDef
					(retVal);

					string sqlCommand = SqlPrintFileAdapter.GetPrintFileDefQuery(this);

					var printFileDefCmd = new ObjectCommand(this, sqlCommand, CommandBehavior.SingleRow,
																	CommandType.Text);
					return printFileDefCmd.ExecFunction(rdr =>
					{
						DataLink.DataLink adapter = SqlPrintFileAdapter.GetAdapter(rdr, this.Source.Canceler);
						dlFileDef.Read(adapter);

						return retVal;
					});
				}
			}
			set
			{
				SetSqlPrintFileDef(value, SqlFileObject.GetFileDefFileType(value));
			}
		}

		/// <summary>
		/// Storing a print definition also replaces the object attributes with subtype from the
		/// file type, ObjectID -1 and SqlType 'T'.
		/// </summary>
		private void SetSqlPrintFileDef(XmlDocument doc, FileDefElement.FileType ft)
		{
			lock (ClientLock(LockKind.FileDef))
			{
				m_objectAttr = new ObjectAttr { ObjectID = -1, SqlType = 'T', SubType = FileDefElement.GetSubType(ft) };
				this.SetStrongReference(m_printFileDefinition, doc);
			}
		}

		/// <summary>
		/// Like the print variant, but SqlType is 'T' only for physical definitions and 'V' for
		/// views.
		/// </summary>
		private void SetSqlFileDef(SqlFileDefInfo doc, FileDefElement.FileType ft)
		{
			lock (ClientLock(LockKind.FileDef))
			{
				m_objectAttr = new ObjectAttr
				{
					ObjectID = -1,
					SqlType = (ft == FileDefElement.FileType.physical) ? 'T' : 'V',
					SubType = FileDefElement.GetSubType(ft)
				};
				this.SetStrongReference(m_dbFileDefinition, doc);
			}
		}

		private static FileDefElement.FileType GetFileDefFileType(XmlDocument doc)
		{
			// Matches the root attribute by local name only; without one, null goes to
			// GetFileType.
			string val = doc.DocumentElement.Attributes.Cast<XmlAttribute>().FirstOrDefault(a => a.LocalName == "fileType")?.Value;
			return FileDefElement.GetFileType(val);
		}

		public XmlDocument Definition
		{
			get
			{
				// Print subtypes use the print definition document; all others return the document
				// that owns the file definition.
				switch (AdgSubType)
				{
					case AdgSubTypes.NetPrint:
					case AdgSubTypes.OlePrint:
						return SqlPrintFileDef;
					default:
						return SqlFileDef.Parent as XmlDocument;
				}
			}
			set
			{
				// The setter routes by the document's fileType, so a print document never lands in
				// the database definition cache or the reverse.
				FileDefElement.FileType ft = GetFileDefFileType(value);

				switch (ft)
				{
					case FileDefElement.FileType.netPrint:
					case FileDefElement.FileType.print:
						SetSqlPrintFileDef(value, ft);
						break;
					default:
						SetSqlFileDef(new SqlFileDefInfo(value), ft);
						break;

				}
			}
		}

		#endregion

		#region Import

		/// <summary>
		/// Both import entry points call the helper's synchronous copy.
		/// </summary>
		public IFileObject CopyFromImportFile(string filePath, CopyFromImportFileOptions options)
		{
			return m_helper.CopyFromImportFile(filePath, options);
		}

		public IFileObject AsyncCopyFromImportFile(string filePath, CopyFromImportFileOptions options)
		{
			return  m_helper.CopyFromImportFile(filePath, options);
		}


		public Hashtable FormatIDs
		{
			get { return m_helper.FormatIDs; }
		}

		#endregion

		#region Member Attrs

		public override SqlMemberMode MemberMode
		{
			get
			{
				// An Unknown mode is resolved once from the file-or-member extended property and
				// cached in the base.
				if (SqlMemberMode.Unknown == base.MemberMode)
				{
					string strMaxMbrCount = GetProperty("CYRIVO_FileOrMember");
					base.MemberMode = SqlFileAttr.GetMemberMode(strMaxMbrCount);
				}
				return base.MemberMode;
			}
			protected set
			{
				// The property is written only when the mode changes, so repeated assignments cost
				// no SQL.
				if (MemberMode != value)
				{
					string propVal = SqlFileAttr.GetPropVal(value);
					SetProperty("CYRIVO_FileOrMember", propVal);
					base.MemberMode = value;
				}
			}
		}


		public int MaxMembers
		{
			get
			{
				// Parsed from an extended property: -1 becomes 32767, anything below 1 becomes 1,
				// and a missing or unparsable value means 1.
				if (!m_maxMembers.HasValue)
				{
					int retVal;
					if (int.TryParse(GetProperty("CYRIVO_MaxMembers"), out retVal))
					{
						if (-1 == retVal)
							retVal = 32767;
						else if (retVal < 1)
							retVal = 1;
						m_maxMembers = retVal;
					}
					else
					{
						// Doesn't even exist
						m_maxMembers = 1;
					}
				}
				return m_maxMembers.Value;
			}
			set
			{
				if ((!m_maxMembers.HasValue) || (m_maxMembers.Value != value))
				{
					// The stored property uses -1 as 32767 and 0 as 1; other negatives or values
					// above 32767 are rejected, so 5 is written as "5".
					int nVal = value;
					if (nVal == -1)
						nVal = 32767;
					else if (nVal == 0)
						nVal = 1;
					else if ((0 > nVal) || (nVal > 32767))
						throw new dgException(dgErrorNumber.dgEINVARG, 0, dgErrorClass.dgEC_Base,
							MiscMessages.SqlFileObject_MaxMembersOutOfRange, string.Empty);

					SetProperty("CYRIVO_MaxMembers", nVal.ToString(CultureInfo.InvariantCulture));
					m_maxMembers = value;
				}
			}
		}

		public int WaitForRecord
		{
			get
			{
				if (!m_waitForRecord.HasValue)
				{
					int retVal;
					// A missing or unparsable property means a wait of 0.
					if (int.TryParse((GetProperty("CYRIVO_WaitForRecord")), out retVal))
						m_waitForRecord = retVal;
					else
						m_waitForRecord = 0;
				}
				return m_waitForRecord.Value;
			}
			set
			{
				if ((!m_waitForRecord.HasValue) || (m_waitForRecord.Value != value))
				{
					SetProperty("CYRIVO_WaitForRecord", value.ToString(CultureInfo.InvariantCulture));
					m_waitForRecord = value;
				}
			}
		}
		#endregion

		#region Properties

		internal override void SetProperty(string propName, string value, string db, string schema,
										 string objectName, AdgObjectTypes adgType, string sqlType, string sqlMinorType = null,
										 string minorName = null)
		{
			// Field reference files have no table to carry properties, so property writes are
			// ignored for them.
			if (IsFieldRefFile) return;
			base.SetProperty(propName, value, db, schema, objectName, adgType, sqlType, sqlMinorType, minorName);
		}

		#endregion

		/// <summary>
		/// Returns the stored view text, or an empty string when no row comes back.
		/// </summary>
		public string GetSqlStatement()
		{
			var cmdDef = new ObjectCommand(this, SqlScript.GetViewDef, CommandBehavior.SingleRow, CommandType.Text);
			cmdDef.AddInputParameter("@View", PathHelper.Unbracketed(ObjectName));
			cmdDef.AddInputParameter("@OwnerOrDbo", OwnerNameOrDbo);
			return cmdDef.ExecFunction(rdr => rdr.Read() ? Convert.ToString(rdr[0], CultureInfo.InvariantCulture) : string.Empty);
		}

		protected override ObjectAttr GetObjectAttr()
		{
			try
			{
				Prepare();

				// A field reference file reports fixed attributes, physical with id 1 and SQL type
				// 'T', without looking at the catalog.
				if (this.IsFieldRefFile)
				{
					return new ObjectAttr
					{
						SubType = AdgSubTypes.Physical,
						ObjectID = 1,
						SqlType = 'T'
					};
				}
				return base.GetObjectAttr();
			}
			finally
			{
				Complete();
			}
		}

		/// <summary>
		/// Copies the definition into a new document with DTD processing ignored, then creates the
		/// target file in one transaction. For a SQL logical file the bases are moved to the target
		/// library and the statement's FROM target is rewritten first. Members are copied when
		/// there are several or when the only one is named differently from the file.
		/// </summary>
		protected override void SqlDuplicate(string targetLib, string newName, DuplicateOptions options)
		{
			XmlDocument targetDoc = SchemaNamespace.CreateSecureDoc();
			using (StringReader sr = new StringReader(this.Definition.InnerXml))
			{
				var xrs = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore };
				using (XmlReader xr = XmlReader.Create(sr, xrs))
				{
					targetDoc.Load(xr);
				}
			}

			UseConnection(c =>
							  {
								  using (new Transactor(this, "SqlDuplicate"))
								  {
									  var bso = new SqlFileObject(c, targetLib + "/" + newName, Transaction);

									  bso.Definition = targetDoc;

									  bso.CreationAttributes = CreationAttributes;

									  if (AdgSubType == AdgSubTypes.SqlLogical)
									  {
										  List<string> lNewBases = (from string b in this.BaseObjects
																			 select "/" + targetLib + "/" + SqlFileObject.UnqualifiedName(b)).ToList();

										  // Need to set base objs so that sql stmt substitution works below
										  bso.BaseObjects = lNewBases;

										  // Gets unique parts from base names and changes lib name
										  string sNewLib = "\"" + targetLib + "\"..\"";

										  sNewLib += (lNewBases[0].Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))[1];
										  sNewLib += "\"";

										  string oldSql = SqlFileDef.SqlStatement;
										  SqlFileDef.SetSqlStatement(ReplaceSqlName(oldSql, sNewLib));
									  }

									  bso.Create();

									  if (options.HasFlag(DuplicateOptions.Members))
									  {
										  if (this.MemberObjects.Count() > 1 || ((this.MemberObjects.Count() == 1) && (this.MemberObjects.First().Basename != this.Basename)))
										  {
											  foreach (SqlMember mbr in MemberObjects)
											  {
												  var bmbr = new SqlMember(c, targetLib + "/" + newName + "/" + mbr.Basename,
																		SqlMemberMode.MultiMember, Transaction);

												  if (AdgSubType == AdgSubTypes.SqlLogical)
												  {
													  var eList = (from string z in mbr.BaseObjects
																		select "/" + targetLib + "/" + SqlFileObject.UnqualifiedName_Library(z)).ToList();
													  bmbr.BaseObjects = eList;
												  }

												  bmbr.Create();
											  }
										  }
									  }
									  Transaction.Commit();
								  }
							  });
		}

		/// <summary>
		/// Keeps only the last component of the path as split by PathUtil.SplitName.
		/// </summary>
		internal static string UnqualifiedName(string path)
		{
			StringBuilder prefix, name;
			PathUtil.SplitName(path, out prefix, out name);
			return name.ToString();
		}

		/// <summary>
		/// Keeps the last component of the prefix plus the name, so a member path can be rebuilt
		/// under another library.
		/// </summary>
		internal static string UnqualifiedName_Library(string path)
		{
			StringBuilder prefix, name;
			PathUtil.SplitName(path, out prefix, out name);
			return UnqualifiedName(prefix.ToString()) + "/" + name.ToString();
		}

		#region FileDef Transformations

		/// <summary>
		/// Copies the statement until a FROM that follows whitespace and is followed by whitespace.
		/// It then writes "FROM &lt;name&gt; " and drops text up to the next such WHERE, after
		/// which the rest is copied as written. Bracketed and double-quoted runs are skipped whole,
		/// so keywords inside identifiers never match. 'SELECT A FROM "L"."T" WHERE A&gt;1' becomes
		/// 'SELECT A FROM &lt;name&gt; WHERE A&gt;1'; with no WHERE, everything after FROM is
		/// replaced.
		/// </summary>
		private static string ReplaceSqlName(string sqlStmt, string toSqlName)
		{
			var changeLength = sqlStmt.Length;
			StringBuilder editSqlOut = new StringBuilder((changeLength + 128));
			int sqlStmtBufferPos = 0;
			string key = "FROM";
			bool makeNewStatement = true;
			bool hasWhiteSpace = false; 

			while (sqlStmtBufferPos < changeLength)
			{
				char currentChar = sqlStmt[sqlStmtBufferPos++];
				char waitChar = ' ';
				if (currentChar == '[')
				{
					waitChar = ']';
				}
				else if (currentChar == '"')
				{
					waitChar = '"';
				}

				if (waitChar != ' ')
				{
					hasWhiteSpace = false;

					if (makeNewStatement)
					{
						editSqlOut.Append(currentChar);
					}

					while (sqlStmtBufferPos < changeLength)
					{
						currentChar = sqlStmt[sqlStmtBufferPos++];
						if (makeNewStatement)
						{
							editSqlOut.Append(currentChar);
						}

						if (currentChar == waitChar)
						{
							break;
						}
					}
				}
				else if (Char.IsWhiteSpace(currentChar))
				{
					hasWhiteSpace = true;

					if (makeNewStatement)
					{
						editSqlOut.Append(currentChar);
					}
				}
				else if (hasWhiteSpace && (sqlStmtBufferPos - 1) + key.Length < changeLength &&
						 key.Equals(sqlStmt.Substring((sqlStmtBufferPos - 1), key.Length), StringComparison.OrdinalIgnoreCase))
				{
					// A keyword with no character after it is never matched, because the check
					// above needs one more character.
					if (Char.IsWhiteSpace(sqlStmt[((sqlStmtBufferPos - 1) + key.Length)]))
					{
						if (key == "FROM")
						{
							editSqlOut.Append("FROM");
							// Skips the rest of the keyword and the whitespace after it, since the
							// replacement writes its own spaces.
							sqlStmtBufferPos += ("FROM".Length);
							editSqlOut.Append(' ');
							editSqlOut.Append(toSqlName);
							editSqlOut.Append(' ');
							key = "WHERE";
							makeNewStatement = false;
							hasWhiteSpace = false;
						}
						else
						{
							editSqlOut.Append(sqlStmt.Substring((sqlStmtBufferPos - 1)));
							break;
						}
					}
				}
				else
				{
					if (makeNewStatement)
					{
						editSqlOut.Append(currentChar);
					}
				}
			}
			return editSqlOut.ToString();
		}
		#endregion

		#region Datatype mapping
		/// <summary>
		/// Not cached: every read repeats the collation lookup.
		/// </summary>
		public string ColumnCollation
		{
			get
			{
				return GetCollation();
			}
		}

		private static bool IsCollatedType(string sqlType)
		{
			return
				(sqlType == "char" ||
				 sqlType == "varchar" ||
				 sqlType == "nchar" ||
				 sqlType == "nvarchar");
		}

		/// <summary>
		/// A configured system collation wins but must exist. Otherwise the database collation is
		/// used: binary or case-sensitive as is, and case-insensitive switched to the
		/// case-sensitive variant if it exists, so "Latin1_General_CI_AS" becomes
		/// "Latin1_General_CS_AS". A fixed case-sensitive collation is the fallback.
		/// </summary>
		private string GetCollation()
		{
			string retVal;
			using (SqlSysVal attr = new SqlSysVal(Connection, Transaction))
			{
				retVal = attr.NewColumnCollation?.Trim();
				if (!String.IsNullOrEmpty(retVal))
				{
					if (!SqlSysVal.CollationExists(this, retVal))
						throw new dgException(dgErrorNumber.dgEqCOLLSYSVAL);
					return retVal;
				}
			}

			// Check the database, which corresponds to the library

			const string command = "SELECT [collation_name] FROM sys.databases WHERE [name] = @dbname";

			var cmdCollection = new ObjectCommand(this, command, CommandBehavior.SingleResult, CommandType.Text);
			cmdCollection.AddInputParameter("@dbname", DatabaseName);

			retVal = cmdCollection.ExecFunction(rdr => (!rdr.HasRows || !rdr.Read()) ? null :
				Convert.ToString(rdr["collation_name"], CultureInfo.InvariantCulture));

			if (retVal != null)
			{
				if (retVal.EndsWith("_BIN", StringComparison.OrdinalIgnoreCase) ||
					 retVal.EndsWith("_BIN2", StringComparison.OrdinalIgnoreCase) ||
					 retVal.ContainsInvariantIgnoreCase("_CS_") ||
					 retVal.EndsWith("_CS", StringComparison.OrdinalIgnoreCase))
				{
					return retVal;
				}

				if (retVal.ContainsInvariantIgnoreCase("_CI_"))
				{
					retVal = retVal.ReplaceOrdinalIgnoreCase("_CI_", "_CS_");
				}
				else if (retVal.EndsWith("_CI", StringComparison.OrdinalIgnoreCase))
				{
					retVal = retVal.Substring(0, retVal.Length - 3) + "_CS";
				}

				if (SqlSysVal.CollationExists(this, retVal))
				{
					return retVal;
				}
			}

			return "SQL_Latin1_General_CP1_CS_AS";
		}
		#endregion

		private class SqlFileObjectHelper : FileObjectHelper<SqlFileObject>
		{
			public SqlFileObjectHelper(SqlFileObject fileObj)
				: base(fileObj)
			{ }

			/// <summary>
			/// Multi-member support is cached per connection.
			/// </summary>
			public override bool DatabaseSupportsMultiMember
			{
				get
				{
					// The factory runs only when the connection has no cached answer, reading the
					// system value with the helped object's current transaction.
					return HelpedObject.Connection.GetSupportsMultiMemberCached(() =>
					{
						AdgConnection conn = HelpedObject.Connection;
						IDbTransaction myTransaction = HelpedObject.Transaction;
						using (SqlSysVal sysVal = new SqlSysVal(conn, myTransaction))
						{
							return sysVal.EnableMultimemberFiles;
						}
					});
				}
			}
		}
	}
}
