#region Using directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Collections;
using System.Data;
using System.Data.SqlTypes;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Threading;
using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.DataLink;
using Props = CYRIVO.DataGate.Client.Properties;
using System.Diagnostics.CodeAnalysis;

#endregion

namespace CYRIVO.DataGate.ADO
{
    /// <summary>
    /// Summary description for SqlDataArea.
    /// </summary>
    /// <remarks>
    /// 	<para>
    /// 		For SQL libraries. (SQL collections). In SQL a library is a database.
    /// 		So flip 'library' for 'database' everywhere you see 'library'.
    /// 	</para>
    /// 	<para>
    /// 		Executes on host is respect to thread privileges etc.
    /// 	</para>
    /// </remarks>
    internal class SqlDataArea
        : SqlObject, Client.IDataArea
    {
        readonly Client.DataAreaHelper<SqlDataArea> m_helper;

        SqlDataLinkAdapter m_dataLink;

        /// <summary>Wanting</summary>
        [Obsolete]
        public string InitialValue
        {
            set { SetInitialValue(value); }
        }

        static bool IsStarLda(string name)
        {
            return "*LDA".Equals(name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Construct a data area given its Query name.
        /// </summary>
        public SqlDataArea(Client.AdgConnection cn, string path, AdgSubTypes daType, IDbTransaction transaction)
            : base(cn, path, AdgObjectTypes.DataArea, transaction)
        {
            m_helper = new Client.DataAreaHelper<SqlDataArea>(this);

            m_dataLink = null;

            m_objectAttr = new ObjectAttr() { ObjectID = 0, SqlType = 'T', SubType = daType };
        }

        protected override void Dispose(bool isDisposing)
        {
            // Disposing the data link releases it and clears the field, so a later GetDl would
            // create a new one.
            using (m_dataLink) { m_dataLink = null; }

            using (m_helper) { }

            base.Dispose(isDisposing);
        }

        protected override void ParseSqlNames()
        {
            string db, owner, dgObj;
            if(!PathHelper.SplitSqlObjectPath(m_pathname, out db, out owner, out dgObj, "*libl", Props.Dss.Default.UseOldSchemaSyntax))
                throw new dgException(dgErrorNumber.dgEmINVOBJNAME);
            
            // If LDA with no specified LIBNAME, then we don't want to say *CURLIB,
            // just leave the specified DB NAME empty (used a default DB).
            if(IsStarLda(dgObj) && IsStarLibl(db))
                db = string.Empty;

            this.DatabaseName = PathHelper.DgToSsName(db);
            UseConnection(_ => { this.ObjectName = PathHelper.DgToSsFileName(dgObj, Source); });

            // SQL doesn't have one nice discrete thing that is an owner/library (like iSeries),
            // and we usually don't have to worry about specifying an owner on most SQL platforms/dbms's.
            // We deal with any specified owner in the DatabaseName and use 'dbo' when overriden Select needed.
            //
            //  ParseSqlNames:      OwnerName has the owner specified, or the empty string if none.
            //  UnbracketedOwnerName: If OwnerName empty = 'dbo' else OwnerName.
            //
            this.OwnerName = PathHelper.DgToSsName(owner);
        }

        public override Common.AdgObjectElement SchemaID
        {
            get { return m_helper.SchemaID; }
        }

        public override int ObjectID
        {
            get { EnsureDefinition(); return base.ObjectID; }
        }

        public override Common.AdgSubTypes AdgSubType
        {
            get
            {
                // An Unknown sub type drops the cached attributes so the base reloads them.
                if(m_objectAttr != null && m_objectAttr.SubType == AdgSubTypes.Unknown)
                    m_objectAttr = null;
                return base.AdgSubType;
            }
        }

        public bool IsLDA { get { return IsStarLda(PathHelper.SsToDgFileName(this.ObjectName, Source)); } }

        /// <summary>
        /// The LDA is fixed as 2000 characters with no decimals and needs no database query. Other
        /// data areas read their type, length, precision, scale and default from the database. No
        /// row means the table was not found, and any other column type is rejected.
        /// </summary>
        void GetDefinition()
        {
            // Local Data Area is special to DataGate (not a SQL Product)
            if(IsLDA)
            {
                m_objectAttr.SubType = AdgSubTypes.DataAreaChr;
                m_helper.Length = 2000;
                m_helper.Decimals = 0;
                return;
            }

            string cmdText = SqlScript.GetDataAreaDef;
            var oc = new ObjectCommand(this, cmdText, CommandBehavior.SingleRow, CommandType.Text, null);
            oc.AddInputParameter("@Table", PathHelper.Unbracketed(this.ObjectName));
            oc.AddInputParameter("@OwnerOrDbo", PathHelper.Unbracketed(this.OwnerNameOrDbo));
            oc.Exec(rdr =>
            {
                if(!rdr.Read())
                    throw new dgException(dgErrorNumber.dgEmNOTFND);

                IFormatProvider ifmt = CultureInfo.InvariantCulture;
                switch(Convert.ToString(rdr[0], ifmt).ToUpperInvariant())
                {
                    case "NCHAR":
                        this.m_objectAttr.SubType = AdgSubTypes.DataAreaChr;
                        this.m_helper.Length      = Convert.ToInt32(rdr[1], ifmt);
                        this.m_helper.Decimals    = 0;
                        // The character initial value is cut to the column length, so a longer
                        // stored default never exceeds Length.
                        string s = ParseInitialValue(rdr[4]);
                        this.m_helper.InitialValue = (s == null) ? 
                            string.Empty : new string(s.Take(this.m_helper.Length).ToArray());
                        break;
                    case "DECIMAL":
                        this.m_objectAttr.SubType = AdgSubTypes.DataAreaDec;
                        this.m_helper.Length      = Convert.ToInt32(rdr[2], ifmt);
                        this.m_helper.Decimals    = Convert.ToInt32(rdr[3], ifmt);
                        decimal val;
                        string str = ParseInitialValue(rdr[4]);
                        // A decimal default that is missing or cannot be parsed becomes "0".
                        m_helper.InitialValue = str != null && decimal.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out val) ? str : "0";
                        break;
                    case "TINYINT":
                        this.m_objectAttr.SubType = AdgSubTypes.DataAreaLgl;
                        this.m_helper.Length      = 1;
                        this.m_helper.Decimals    = 0;
                        var ipv = ParseInitialValue(rdr[4]);
                        // The logical value is true for any default other than a missing one or
                        // "0".
                        m_helper.InitialValue = (ipv != null && ipv != "0") ? bool.TrueString : bool.FalseString;
                        break;
                    default:
                        throw new dgException(dgErrorNumber.dgEmINVOTYPE);
                }
            });
        }

        /// <summary>
        /// In SQL Server, a Data Area is a table, with a single column named 'CyrivoDataArea'
        /// and a type based on the Data Area type (sub type).  The table has one and only
        /// one row and that row also contains the 'initial value' of the data area.
        /// This function is used to retrieve and remove the quotes around the
        /// initial value.
        /// </summary>
        static string ParseInitialValue(object dbVal)
        {
            // The stored default is text such as (N'abc'). Blanks and parentheses are trimmed,
            // then a leading N is removed before unquoting. Anything that is not a string yields
            // null.
            string daVal = dbVal as string;
            if(daVal == null)
                return null;

            daVal = daVal.Trim(' ', '(', ')');
            if(daVal.Length > 0) {
                if(daVal[0] == 'N' || daVal[0] == 'n')
                    daVal = daVal.Substring(1);
            }
            return CommandHelper.UnQuoteEscape(daVal);
        }

        internal override void ReadXmlContent(XmlReader reader, Client.ReadXmlContext ctx)
        {
            base.ReadXmlContent(reader, ctx);
            
            m_helper.ReadXmlContent(reader, ctx, ref m_objectAttr.SubType);
        }

        internal override bool ReadXmlAttributes(XmlReader reader, string newName, Client.ReadXmlContext ctx)
        {
            // If base didn't like it...
            if(!base.ReadXmlAttributes(reader, newName, ctx))
                return false;

            return m_helper.ReadXmlAttributes(reader, newName, ctx);
        }

        internal override void WriteXmlContent(XmlWriter writer, Client.WriteXmlContext ctx)
        {
            EnsureDefinition();
            
            base.WriteXmlContent(writer, ctx);
            
            m_helper.WriteXmlContent(writer, ctx);
        }

        /// <summary>
        /// Implemenatation of Pure virtual called by CreatexHelper as pre-processing to
        /// set 'Created' flag in base and call Createx.
        /// </summary>
        protected override void Createx()
        {
            // Code in base prior to this virtual call or us calling the following base function
            // as sets the object type (dirty) to NONE.  Up to here it's ONLY been set to CREATE.
            m_helper.PreCreationValidation();

            // Trying to create Local Data Area (*LDA)?
            if(IsLDA)
                throw new dgException(dgErrorNumber.dgEINVARG);

            var sb = new StringBuilder();
            sb.Append("CREATE TABLE ");

            sb.Append(this.SqlName);
            sb.Append(" (\"CyrivoDataArea\" ");
            switch(this.AdgSubType)
            {
                case AdgSubTypes.DataAreaChr:
                    // Character data areas must have a length between 1 and 2000 and a non-null
                    // initial value. The decimal length and decimals are passed to SQL unchecked.
                    if(this.Length < 1 || this.Length > 2000 || this.GetInitialValue() == null)
                        throw new dgException(dgErrorNumber.dgEcBADSRC);
                    sb.Append(string.Format("nchar({0})", this.Length));
                    break;
                case AdgSubTypes.DataAreaDec:
                    sb.Append(string.Format("decimal({0},{1})", this.Length, this.Decimals));
                    break;
                case AdgSubTypes.DataAreaLgl:
                    sb.Append("tinyint");
                    // validate contents of initial value, if not valid boolean text (XML) an exception is thrown
                    bool val = XmlConvert.ToBoolean(this.GetInitialValue().Trim());
                    this.SetInitialValue(val ? "1" : "0");
                    break;
                default:
                    throw new dgException(dgErrorNumber.dgEcBADSRC);
            }
            // The initial value is the column default, so INSERT ... DEFAULT VALUES writes it as
            // the single row.
            sb.Append(" NOT NULL DEFAULT N" + CommandHelper.QuoteEscape(this.GetInitialValue()) + ")");

            // Insert single startup/default/initial row
            string cmdText1 = "INSERT INTO " + this.SqlName + " DEFAULT VALUES;";

            // The CREATE and the INSERT run in one transaction, so a failed insert rolls back the
            // table. This keeps a table from existing without its one row.
            using (new Transactor(this, "CYRIVO Create Data Area"))
            {
                try
                {
                    var oc1 = new ObjectCommand(this, sb.ToString(), CommandBehavior.Default, CommandType.Text, null);
                    oc1.ExecNonQuery();

                    var oc2 = new ObjectCommand(this, cmdText1,     CommandBehavior.Default, CommandType.Text, null);
                    oc2.ExecNonQuery();

                    this.Transaction.Commit();
                }
                catch(Exception) {
                    this.Transaction.Rollback();
                    throw;
                }
            }
            // Post-creation processing runs only after a successful commit.
            m_helper.ProcPostCreation();
        }

        public override void Rename(string newName)
        {
            UseConnection(cn =>
            {
                // First But the actual SQL table or view
                RenameTableOrView(newName);

                // The SQL object name is updated after the table rename succeeds, and before
                // base.Rename stores the new name.
                ObjectName = PathHelper.DgToSsFileName(newName, Source);

                // This must be the last thing we do, since this where we set the new name
                base.Rename(newName);
            });
        }

        #region Obligatory stuff...

        public override IEnumerable<Client.IAdgObject> ChildObjects
        {
            // No children
            get { return Array.Empty<Client.IAdgObject>(); }
        }

        protected override string[] GetBasesInternal()
        {
            // We don't presently support XBAS for SQL platform data areas.
            return Array.Empty<string>();
        }

        /// <summary>
        /// set type (invent/RPG terms) of data area '*CHAR', '*DEC' or '*LGL'
        /// </summary>
        /// <param name="dataAreaType"></param>
        internal void SetType(AdgSubTypes dataAreaType)
        {
            this.m_objectAttr.SubType = dataAreaType;
        }

        /// <summary>
        /// Set bases (redefinitions) of this data area
        /// </summary>
        /// <param name="value">String array of origins; base1,base2...</param>
        /// <returns>false if the base cannot be set, always for data areas on SQL platforms</returns>
        protected override bool SetBasesInternal(string[] value)
        {
            return false; // sorry, not on SQL platforms
        }

        protected override ObjectAttr GetObjectAttr()
        {
            // Since we can't return null here (and we want to change something), well...
            if(!IsLDA)
                return base.GetObjectAttr();

            // The LDA has no database object, so fixed attributes with ObjectID -2 are returned
            // instead.
            return new ObjectAttr()
            {
                ObjectID = -2,
                SqlType = 'T',
                SubType = AdgSubTypes.DataAreaChr
            };
        }

        #endregion Obligatory stuff...

        #region Roue-Data Area Clss Members
        
        public int Length
        {
            get { EnsureDefinition(); return m_helper.Length; }
            set { m_helper.Length = value; }
        }

        public int Decimals
        {
            get { EnsureDefinition(); return m_helper.Decimals; }
            set { m_helper.Decimals = value; }
        }

        public string GetInitialValue()
        {
            EnsureDefinition();
            return m_helper.InitialValue;
        }

        public void SetInitialValue(string value)
        {
            m_helper.InitialValue = value;
        }

        public void Change(bool Value)
        {
            UseConnection(cn => { EnsureDefinition(); m_helper.Change(Value); });
        }

        public void Change(decimal Value)
        {
            UseConnection(cn => { EnsureDefinition(); m_helper.Change(Value); });
        }

        public void Change(string Value)
        {
            UseConnection(cn => { EnsureDefinition(); m_helper.Change(Value); });
        }

        public void Change(string Value, int StartingOffset, int SubstringLength)
        {
            UseConnection(cn =>
            {
                EnsureDefinition();
                // A negative substring length means the whole data area.
                if(SubstringLength < 0)
                    SubstringLength = Length;
                m_helper.Change(Value, StartingOffset, SubstringLength);
            });
        }

        public void Change(ProgParm Value)
        {
            UseConnection(cn =>
            {
                EnsureDefinition();
                m_helper.Change(Value, -1, -1);
            });
        }

        public void Change(ProgParm Value, int StartingOffset, int SubstringLength)
        {
            if(SubstringLength < 0)
            {
                // The definition is loaded only when Length is negative. The Length getter itself
                // also calls EnsureDefinition.
                if(Length < 0)
                    EnsureDefinition();
                SubstringLength = Length; // Entire data area
            }

            UseConnection(cn => { ChangeImpl(Value, StartingOffset, SubstringLength); });
        }

        void EnsureDefinition()
        {
            // The definition is loaded when the sub type is unknown, or when both length and
            // decimals are still negative. A defined length or decimals alone is enough to skip
            // the load.
            if(AdgSubType == AdgSubTypes.Unknown || (m_helper.Length < 0 && m_helper.Decimals < 0))
                GetDefinition();
        }

        public object Retrieve()
        {
            return UseConnection(cn =>
            {
                EnsureDefinition();
                return m_helper.Retrieve();
            });
        }

        public string Retrieve(int StartingOffset, int SubstringLength)
        {
            return UseConnection(cn =>
            {
                EnsureDefinition();
                return m_helper.Retrieve(StartingOffset, SubstringLength);
            });
        }

        /// <summary>
        /// Iseries Executed side.
        /// </summary>
        public void Retrieve(ProgParm Value)
        {
            UseConnection(cn =>
            {
                EnsureDefinition();
                m_helper.Retrieve(Value);
            });
        }

        public void Retrieve(ProgParm Value, int StartingOffset, int SubstringLength)
        {
            UseConnection(cn =>
            {
                EnsureDefinition();
                RetrieveImpl(Value, StartingOffset, SubstringLength);
            });
        }

        IDataLinkProps GetDl()
        {
            // The adapter is created once, on first use, over Stream.Null, and is reused for
            // parameter conversions until dispose.
            return m_dataLink ?? (m_dataLink = new SqlDataLinkAdapter(Stream.Null, Encoding.Default, Source.Canceler, true));
        }

        private void ChangeImpl(ProgParm Value, int StartingOffset, int SubstringLength)
        {
            StartingOffset = Math.Max(StartingOffset, 0);
            int cElementsAvailableInLDA = Length - StartingOffset;
            if(SubstringLength < 0)
                SubstringLength = cElementsAvailableInLDA;

            int cElementsAvailable = Math.Min(SubstringLength, cElementsAvailableInLDA); // Fields max/clamp

            int cElementsToCopy = Math.Min(cElementsAvailable, Value.m_data.Length); // Parm max/clamp


            // The local data area is the in-memory byte buffer on the source and is changed in
            // place, with no database access and no lock.
            if(IsLDA) // LDA
            {
                Array.Copy(Value.m_data, 0, Source.LocalDataArea, StartingOffset, cElementsToCopy);

                // See RPG spec, substring can be greater than parm length. BUT NOT For LDA.
                // (that is the assymetry in the RPG spec).  So that's why we're only doing this for LDA.
                if(cElementsAvailable > Value.m_data.Length)
                    SqlSource.PadEncodedCharArray(Source.LocalDataArea, StartingOffset + cElementsToCopy, ' ');

                return;
            }
            // Data Area
            using(var table = new DataTable()) // I would much prefer to simply do an Insert/Update but I want to check
            { // the row returned is non-empty/valid first.
                // An exclusive-read lock is held from the read of the single row through to its
                // update, so no other lock holder reads or writes a value between the two steps.
                using(new OpLock(this, ShareTypes.ExclusiveRead)) {
                
                    // The column type must match the boxed Sql* type expected in the row below:
                    // SqlString for *CHAR, SqlDecimal for *DEC and SqlByte for *LGL.
                    table.Columns.Add("CyrivoDataArea", DataAreaTypeToSqlType(this.AdgSubType));

                    SqlDbType daValueType;
                    var sqlCmd = new ObjectCommand(this,
                        "SELECT * FROM " + SqlName,
                        CommandBehavior.SingleResult, CommandType.Text, null);
                    sqlCmd.ExecAdapter(adapter =>
                    {
                        adapter.Fill(table);
                        // A data area table must hold exactly one row; an empty table means the
                        // object is not a valid data area.
                        if(!table.Rows.Cast<DataRow>().Any())
                            throw new dgException(dgErrorNumber.dgEcBADSRC);

                        switch(AdgSubType)
                        {
                            case Common.AdgSubTypes.DataAreaLgl:
                                daValueType = SqlDbType.TinyInt;
                                bool boolVal = ParmToBool(Value);
                                table.Rows[0][0] = new SqlByte(boolVal ? (byte)1 : (byte)0);
                                break;
                            case Common.AdgSubTypes.DataAreaDec:
                                daValueType = SqlDbType.Decimal;
                                var decVal = ParmToDecimal(Value);
                                table.Rows[0][0] = new SqlDecimal(decVal);
                                break;
                            case Common.AdgSubTypes.DataAreaChr:
                                daValueType = SqlDbType.Char;
                                // Only the bytes at StartingOffset are overwritten; the rest of
                                // the current value is kept, so a partial change never clears the
                                // other characters.
                                SqlString ss = (SqlString)table.Rows[0][0]; // will throw as expected
                                byte[] bytes = ss.GetNonUnicodeBytes();
                                Array.Copy(Value.m_data, 0, bytes, StartingOffset, cElementsToCopy);
                                // When the substring is longer than the parameter, the tail is
                                // padded with blanks from the end of the copied bytes.
                                if(cElementsAvailable > Value.m_data.Length)
                                    SqlSource.PadEncodedCharArray(bytes, StartingOffset + cElementsToCopy, ' ');
                                // The rebuilt SqlString keeps the original LCID and compare
                                // options so the value is written back with the same collation.
                                table.Rows[0][0] = new SqlString(ss.LCID, ss.SqlCompareOptions, bytes, false);
                                break;
                            default:
                                throw new dgException(dgErrorNumber.dgEaINVTYPE);
                        }
                        SqlCommand updateCmd = this.Source.SqlConnection.CreateCommand();
                        updateCmd.CommandText = "UPDATE " +
                            PathHelper.Bracketed(this.DatabaseName) + "." + PathHelper.Bracketed(this.OwnerNameOrDbo) + "." + PathHelper.Bracketed(this.ObjectName) +
                            " SET CyrivoDataArea = @NewVal";
                        // The size is the data area length; the source column ties @NewVal to the
                        // edited DataTable value when the adapter runs the update.
                        updateCmd.Parameters.Add("@NewVal", daValueType, this.Length, "CyrivoDataArea");

                        adapter.UpdateCommand = updateCmd;
                        // The UPDATE has no WHERE clause; it relies on the table holding its
                        // single row.
                        adapter.Update(table.Rows.Cast<DataRow>().ToArray());
                    });
                }
            }
        }

        private static Type DataAreaTypeToSqlType(AdgSubTypes daType)
        {
            switch(daType)
            {
                case AdgSubTypes.DataAreaChr:
                    return typeof(SqlString);
                case AdgSubTypes.DataAreaDec:
                    return typeof(SqlDecimal);
                case AdgSubTypes.DataAreaLgl:
                    return typeof(SqlByte);
                default:
                    throw new dgException(dgErrorNumber.dgEaINVTYPE);
            }
        }

        private bool ParmToBool(ProgParm value)
        {
            // A structured parameter named "S" is read through its "S.value" field as a single
            // char. A one-byte Char field is read directly. Anything else is rejected.
            if(value.m_meta.adgType == DataTypes.Structured && value.m_meta.name == "S") // Structured with no "subfield"
            {
                var o1 = this.ParmToObject(FieldType.GetSystemTypeOfType(DataTypes.Char, 1), "S.value") as string;
                if(o1 != null)
                    return o1 != "0";
            }
            if(value.m_meta.adgType == DataTypes.Char && value.m_meta.DataByteLength == 1) // Char field
            {
                var o2 = this.ParmToObject(value, typeof(char)) as string;
                if(o2 != null)
                    return o2 != "0";
            }
            throw new ArgumentException(Props.Strings.SqlDataArea_ExpectedChar1);
        }
        private decimal ParmToDecimal(ProgParm value)
        {
            object obj;
            if(value.m_meta.adgType == DataTypes.Structured && value.m_meta.name == "S") // Structured with no "subfield"
            {
                obj = this.ParmToObject(FieldType.GetSystemTypeOfType(DataTypes.Packed, 0), "S.value");
                if(obj is decimal)
                    return (decimal)obj;
            }
            if(value.m_meta.adgType == DataTypes.Packed)
            {
                obj = this.ParmToObject(value, typeof(decimal));
                if(obj is decimal)
                    return (decimal)obj;
            }
            throw new ArgumentException(Props.Strings.SqlDataArea_ExpectedPacked);
        }

        /// <summary>
        /// Uses the same offset and length clamping as ChangeImpl, but copies from the data area
        /// into the parameter. A shorter value leaves the rest of the parameter unchanged.
        /// </summary>
        private void RetrieveImpl(ProgParm Value, int StartingOffset, int SubstringLength)
        {
            StartingOffset = Math.Max(StartingOffset, 0);
            int cElementsAvailableInLDA = Length - StartingOffset;
            if(SubstringLength < 0)
                SubstringLength = cElementsAvailableInLDA;

            int cElementsAvailable = Math.Min(SubstringLength, cElementsAvailableInLDA); // Fields max/clamp

            int cElementsToCopy = Math.Min(cElementsAvailable, Value.m_data.Length); // Parm max/clamp

            if(IsLDA) // LDA
            {
                // The local data area is read straight from the in-memory buffer, with no database
                // access and no lock.
                Array.Copy(Source.LocalDataArea, StartingOffset, Value.m_data, 0, cElementsToCopy); 
                return;
            }
            // Data Area
            using(var table = new DataTable()) {
                // A shared-read lock is enough here because the value is only read.
                using(new OpLock(this, ShareTypes.ShareRead)) {

                    table.Columns.Add("CyrivoDataArea", DataAreaTypeToSqlType(this.AdgSubType));

                    var oc = new ObjectCommand(this,
                        "SELECT * FROM " + SqlName,
                        CommandBehavior.SingleResult, CommandType.Text, null);
                    oc.ExecAdapter(adapter => {
                        adapter.Fill(table);
                        if(!table.Rows.Cast<DataRow>().Any())
                            throw new dgException(dgErrorNumber.dgEcBADSRC);

                        switch(AdgSubType)
                        {
                            case Common.AdgSubTypes.DataAreaLgl:
                                SqlBoolToParm(table.Rows[0][0], Value);
                                break;
                            case Common.AdgSubTypes.DataAreaDec:
                                SqlDecimalToParm(table.Rows[0][0], Value);
                                break;
                            case Common.AdgSubTypes.DataAreaChr:
                                SqlString ss = (SqlString)table.Rows[0][0]; // May throw as expected
                                // The source offset indexes the stored bytes; the parameter is
                                // always filled from its first byte.
                                Array.Copy(ss.GetNonUnicodeBytes(), StartingOffset, Value.m_data, 0, cElementsToCopy);
                                break;
                            default:
                                throw new dgException(dgErrorNumber.dgEaINVTYPE);
                        }
                    });
                }
            }
        }

        private void SqlBoolToParm(object daBoolObj, ProgParm value)
        {
            SqlByte sb;
            if(daBoolObj is SqlByte)
                sb = (SqlByte)daBoolObj;
            else
                throw new dgException(dgErrorNumber.dgEcBADSRC); 
            // Any nonzero stored byte is returned as "1".
            string b = sb.Value != 0 ? "1" : "0";

            if(value.m_meta.adgType == DataTypes.Structured && value.m_meta.name == "S") // Structured with no "subfield"
            {
                this.ObjectToParm(b, "S.value");
                return;
            }
            if(value.m_meta.adgType == DataTypes.Char && value.m_meta.DataByteLength == 1) // Char field
            {
                this.ObjectToParm(value, (object)b);
                return;
            }
            throw new ArgumentException(Props.Strings.SqlDataArea_ExpectedChar1);
        }

        private void SqlDecimalToParm(object daDecObj, ProgParm value)
        {
            SqlDecimal sd;
            if(daDecObj is SqlDecimal)
                sd = (SqlDecimal)daDecObj;
            else
                throw new dgException(dgErrorNumber.dgEcBADSRC); 
            decimal d = sd.Value;

            if(value.m_meta.adgType == DataTypes.Structured && value.m_meta.name == "S") // Structured with no "subfield"
            {
                this.ObjectToParm(d, "S.value");
                return;
            }
            // The packed parameter must convert to a decimal before the value is written into it.
            if(value.m_meta.adgType == DataTypes.Packed && ParmToObject(value, typeof(decimal)) is decimal)
            {
                this.ObjectToParm(value, d);
                return;
            }
            throw new ArgumentException(Props.Strings.SqlDataArea_ExpectedPacked);
        }

        #region ObjectToParm and ParmToObject

        public void AppendParm(ProgParm Parameter)
        {
            m_helper.AppendParm(Parameter, GetDl());
        }

        /// <summary>
        /// Given a data object (string, int or decimal), transforms it or copies it out to a ProgParm (of type Aux/Date/Data/Graph/Ind/Unicode)
        /// </summary>
        /// <param name="Value">A string, int or decimal.</param>
        /// <param name="ParameterName">The field name.</param>
        public void ObjectToParm(object Value, string ParameterName)
        {
            m_helper.ObjectToParm(Value, ParameterName, GetDl());
        }

        /// <summary>
        /// Given a data object (string, int or decimal), transforms it or copies it out to a ProgParm (of type Aux/Date/Data/Graph/Ind/Unicode).
        /// </summary>
        /// <param name="Value">Syntactical object of a *CHAR type, a *DEC type, a System.String, a ProgParm of type Aux/Date/Data/Graph/Ind/Unicode
        /// or a System.Integer</param>
        /// <param name="Parameter">For *INPUT parms, this is a Aux/Date/Data/Graph/Ind/Unicode parm.  System.String representing a literal is fine too.</param>
        public void ObjectToParm(ProgParm Parameter, object Value)
        {
            m_helper.ObjectToParm(Parameter, Value, GetDl());
        }

        /// <summary>
        /// Given a ProgParm, transforms it or copies it out to a ProgParm (of type Aux/Date/Data/Graph/Ind/Unicode).
        /// </summary>
        /// <param name="Value">A ProgParm representing a subfield.</param>
        /// <param name="Parameter">A ProgParm representing the field.</param>
        public void ObjectToParm(ProgParm Parameter, object Value, int Element)
        {
            // NB: Yet to support 'subscripted' areas on SQL platforms,
            // this should work with the current constraints.
            Client.DataAreaHelper<SqlDataArea>.ObjectToParm(Parameter, Value, Element, GetDl());
        }

        /// <summary>
        /// Given a data object (string, int or decimal), transforms it or copies it out to a ProgParm (of type Aux/Date/Data/Graph/Ind/Unicode).
        /// </summary>
        /// <param name="Value">A string, int or decimal.</param>
        /// <param name="ParameterName">The name of the parameter.</param>
        /// <param name="ElementIndices">For multi-dimensional arrays, an array of indices.</param>
        /// <remarks>The index of the row comes first so given:
        /// <code>
        ///		Dim Grid(2, 3) As Integer # IBM i no such thing!SQL
        ///		</code>
        /// The Grid is a three deep by two across array. If you wanted to set the first
        /// row/column to the value 'Temp', you would use the notation:
        /// <code>
        ///		Global.Module.Invoke("SetGrid", new object[2]{0, 0}, "Temp");
        ///		</code>
        /// and to set the value in the first row/second column, you'd use:
        /// <code>
        ///		Global.Module.Invoke("SetGrid", new object[2]{0, 1}, "Temp");
        ///		</code>
        /// </remarks>
        public void ObjectToParm(object Value, string ParameterName, int[] ElementIndices)
        {
            m_helper.ObjectToParm(Value, ParameterName, ElementIndices, GetDl());
        }

        /// <summary>
        /// Given a string representation of a field, convert to a System.String, decimal, or 'int'
        /// and return it to the caller.
        /// </summary>
        /// <param name="ReturnType">Type of return (generally will be System.String).</param>
        /// <param name="ParameterName">The name of the parameter.</param>
        /// <returns>Data as System.String, decimal or int.</returns>
        public object ParmToObject(Type ReturnType, string ParameterName)
        {
            return m_helper.ParmToObject(ReturnType, ParameterName, GetDl());
        }

        /// <summary>
        /// Copies data from an *AUX/*CHAR/*DATE/*GRAPH/*IND/*UNICODE to a string, integer
        /// or decimal.
        /// </summary>
        /// <param name="Parameter">The parameter.</param>
        /// <param name="ReturnType">Type of the return.</param>
        /// <returns></returns>
        public object ParmToObject(ProgParm Parameter, Type ReturnType)
        {
            return m_helper.ParmToObject(Parameter, ReturnType, GetDl());
        }

        /// <summary>
        /// Copies data from an *AUX/*CHAR/*DATE/*GRAPH/*IND/*UNICODE to a string, integer
        /// or decimal.
        /// </summary>
        /// <param name="returnType">Type of the return.</param>
        /// <param name="parameter">The parameter.</param>
        /// <param name="element"></param>
        /// <returns></returns>
        public object ParmToObject(ProgParm parameter, Type returnType, int element)
        {
            return Client.DataAreaHelper<SqlDataArea>.ParmToObject(parameter, returnType, element, GetDl());
        }

        /// <summary>
        /// Given a string representation of a field, convert to a System.String, decimal, or 'int'
        /// and return it to the caller.
        /// </summary>
        /// <param name="ReturnType">Type of return (generally will be System.String).</param>
        /// <param name="ParameterName">The name of the parameter.</param>
        /// <param name="ElementIndices">A list of indices or null if no indices.</param>
        /// <remarks>Callers may call this method in the case where they are reading a single element from a multi-dimensional array.
        /// for example RPG:
        /// <code>
        ///		aDim Grid(5,2) # Not supported on IBM i
        /// </code>
        /// 
        /// In .NET this would be indexed 0-4 for rows and 0-1 for columns, so:
        /// <code>
        ///		ByVal o As Object = Global.Module.Invoke("GetGrid", new object[] {1, 1});
        /// </code>
        /// This gets the second row/second column.
        /// 
        /// To get the second row in its entirety one would use:
        /// <code>
        ///		ByVal o As Object = Global.Module.Invoke("GetGrid", new object[] {1, Missing.Value});
        /// </code>
        /// </remarks>
        public object ParmToObject(Type ReturnType, string ParameterName, int[] ElementIndices)
        {
            return m_helper.ParmToObject(ReturnType, ParameterName, ElementIndices, GetDl());
        }
        #endregion ObjectToParm / ParmToObject

        #endregion Roue-Data Area Clss Members

        sealed class OpLock : IDisposable
        {
            Client.IAdgObject m_lockee;
            readonly ShareTypes m_type;

            public OpLock(Client.IAdgObject lockee, ShareTypes type)
            {
                // The lock waits up to 60 for the data area and throws from the constructor if it
                // is not granted, so Dispose never releases a lock that was never taken.
                lockee.Lock(type, WaitOptions.Definite, 60);
                m_lockee = lockee;
                m_type = type;
            }

            public void Dispose()
            {
                // Interlocked.Exchange makes sure the lock is released only once, even if Dispose
                // is called again.
                var wasHeld = Interlocked.Exchange(ref m_lockee, null);
                if(wasHeld != null)
                    wasHeld.Unlock(m_type);
            }
        }

    } // SqlDataArea
}
