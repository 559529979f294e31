/*
 * Builds cursor parameters from DataGate field types, using the column attribute that
 * SqlFileAttr stored on the field type.
 */
using System.Data;
using System.Data.SqlClient;

using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.ADO
{
    internal static class SqlParameterHelpers
    {
        /// <summary>
        /// The parameter gets its SQL type from the field's column attribute; the caller sets its
        /// name and value.
        /// </summary>
        public static CursorFetchParameter ToParameter(FieldType fieldType, ParameterDirection direction)
        {
            var param = new SqlParameter { Direction = direction };
            return new CursorFetchParameter(param, (SqlColAttr)fieldType.ExtendedProperties["SqlDbType"]);
        }
    }
}
