/*
 * Shared helpers for the commands of the SQL Server provider: builds a command for a database on
 * the session, binds typed input parameters, quotes literals, and turns SqlClient failures into
 * dgException.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Text;

using CYRIVO.DataGate.Client.Properties;
using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.ADO
{
    internal static class CommandHelper
    {
        /// <summary>
        /// SQL Server error numbers that have a product error of their own. Every other number
        /// becomes dgESQLSERVER.
        /// </summary>
        private static readonly IDictionary<int, dgErrorNumber> s_sqlErrors = new Dictionary<int, dgErrorNumber>
        {
            { 102,  dgErrorNumber.dgEqINVSQLSYN },       // incorrect syntax
            { 156,  dgErrorNumber.dgEqINVSQLSYN },       // incorrect syntax near a keyword
            { 207,  dgErrorNumber.dgEcFLDNOTFND },       // invalid column name
            { 208,  dgErrorNumber.dgEqINVALIDOBJECT },   // invalid object name
            { 229,  dgErrorNumber.dgEmNOOBJAUTH },       // permission denied on object
            { 262,  dgErrorNumber.dgEmNOOBJAUTH },       // permission denied in database
            { 1222, dgErrorNumber.dgEmBUSYOBJ },         // lock request time out
            { 1911, dgErrorNumber.dgEcFLDNOTFND },       // column does not exist in the target table
            { 2601, dgErrorNumber.dgEaDUPKEY },          // duplicate key row in unique index
            { 2627, dgErrorNumber.dgEaDUPKEY },          // unique constraint violation
            { 2714, dgErrorNumber.dgEmDUPOBJ },          // object already exists
        };

        /// <summary>
        /// Builds a command on the session. A null database runs the text wherever the session
        /// is, which the cursor scripts rely on; a name moves the session to that database first.
        /// </summary>
        public static SqlCommand GetDatabaseCommand(SqlConnection session, string database, string text, SqlTransaction transaction = null)
        {
            if (database != null)
            {
                string db = PathHelper.Unbracketed(database);
                // sysname holds at most 128 characters.
                if (string.IsNullOrEmpty(db) || db.Length > 128)
                    throw new ArgumentException(Strings.CommandHelper_InvDbName, nameof(database));
                if (!string.Equals(session.Database, db, StringComparison.OrdinalIgnoreCase))
                    session.ChangeDatabase(db);
            }

            SqlCommand cmd = session.CreateCommand();
            cmd.CommandText = text ?? string.Empty;
            cmd.CommandType = CommandType.Text;
            cmd.Transaction = transaction;
            return cmd;
        }

        /// <summary>
        /// The SQL type follows the CLR type the caller bound, so a null value still gets a typed
        /// parameter.
        /// </summary>
        public static void AddInputParm(SqlCommand cmd, string name, Type clrType, object value)
        {
            var parm = new SqlParameter(name, GetSqlDbType(clrType))
            {
                Direction = ParameterDirection.Input,
                Value = value ?? DBNull.Value
            };
            cmd.Parameters.Add(parm);
        }

        private static SqlDbType GetSqlDbType(Type clrType)
        {
            clrType = Nullable.GetUnderlyingType(clrType) ?? clrType;
            if (clrType == typeof(string)) return SqlDbType.NVarChar;
            if (clrType == typeof(int)) return SqlDbType.Int;
            if (clrType == typeof(long)) return SqlDbType.BigInt;
            if (clrType == typeof(short)) return SqlDbType.SmallInt;
            if (clrType == typeof(byte)) return SqlDbType.TinyInt;
            if (clrType == typeof(bool)) return SqlDbType.Bit;
            if (clrType == typeof(decimal)) return SqlDbType.Decimal;
            if (clrType == typeof(double)) return SqlDbType.Float;
            if (clrType == typeof(float)) return SqlDbType.Real;
            if (clrType == typeof(DateTime)) return SqlDbType.DateTime2;
            if (clrType == typeof(TimeSpan)) return SqlDbType.Time;
            if (clrType == typeof(Guid)) return SqlDbType.UniqueIdentifier;
            if (clrType == typeof(byte[])) return SqlDbType.VarBinary;
            if (clrType == typeof(char)) return SqlDbType.NChar;
            return SqlDbType.Variant;
        }

        /// <summary>
        /// Returns the exception to throw for a failed SqlClient call: a dgException as it is,
        /// a cancellation as dgEmCANCEL, and SQL Server errors by their number.
        /// </summary>
        public static Exception GetErrorFromSqlClient(this Exception e)
        {
            if (e is dgException)
                return e;
            if (e is OperationCanceledException)
                return new dgException(dgErrorNumber.dgEmCANCEL, e);

            SqlException sqlEx = FindSqlException(e);
            if (sqlEx == null)
                return new dgException(dgErrorNumber.dgEqSQLUNKNOWN, 0, dgErrorClass.dgEC_SqlServer, e.Message, string.Empty, e);

            var message = new StringBuilder(Strings.CommandHelper_AdoErrorsBanner ?? string.Empty);
            foreach (SqlError err in sqlEx.Errors)
            {
                if (message.Length > 0)
                    message.AppendLine();
                message.AppendFormat(CultureInfo.InvariantCulture, "Msg {0}, Level {1}, State {2}, Line {3}: {4}",
                    err.Number, err.Class, err.State, err.LineNumber, err.Message);
            }

            dgErrorNumber error;
            if (!s_sqlErrors.TryGetValue(sqlEx.Number, out error))
                error = dgErrorNumber.dgESQLSERVER;
            return new dgException(error, sqlEx.Number, dgErrorClass.dgEC_SqlServer, message.ToString(),
                sqlEx.Procedure ?? string.Empty, sqlEx);
        }

        public static bool HasSqlErrorCode(this Exception e, int number)
        {
            SqlException sqlEx = FindSqlException(e);
            return sqlEx != null && sqlEx.Errors.Cast<SqlError>().Any(err => err.Number == number);
        }

        /// <summary>
        /// Looks for the first SQL Server error of the exception (or of an exception it wraps)
        /// that the caller's map names.
        /// </summary>
        public static bool TryFindSituationalErrorCode(Exception e, (int, dgErrorNumber)[] map, out dgErrorNumber error)
        {
            error = default(dgErrorNumber);
            SqlException sqlEx = FindSqlException(e);
            if (sqlEx == null || map == null)
                return false;

            foreach (SqlError err in sqlEx.Errors)
                foreach ((int number, dgErrorNumber dgError) in map)
                    if (err.Number == number)
                    {
                        error = dgError;
                        return true;
                    }
            return false;
        }

        private static SqlException FindSqlException(Exception e)
        {
            for (; e != null; e = e.InnerException)
                if (e is SqlException sqlEx)
                    return sqlEx;
            return null;
        }

        public static bool IsDBNull(SqlDataReader rdr, string column)
        {
            return rdr.IsDBNull(rdr.GetOrdinal(column));
        }

        /// <summary>
        /// Makes a T-SQL string literal: it's becomes 'it''s'. Null gives ''.
        /// </summary>
        public static string QuoteEscape(string s)
        {
            return "'" + (s ?? string.Empty).Replace("'", "''") + "'";
        }

        /// <summary>
        /// Reverses QuoteEscape. Text that is not a quoted literal, such as 12.50, is returned as
        /// it is.
        /// </summary>
        public static string UnQuoteEscape(string s)
        {
            if (s == null || s.Length < 2 || s[0] != '\'' || s[s.Length - 1] != '\'')
                return s;
            return s.Substring(1, s.Length - 2).Replace("''", "'");
        }

        /// <summary>
        /// The session's packet size, and whether its connection string asks for encryption.
        /// </summary>
        public static int GetPacketSize(SqlConnection session, out bool encrypted)
        {
            encrypted = new SqlConnectionStringBuilder(session.ConnectionString).Encrypt;
            return session.PacketSize;
        }
    }
}
