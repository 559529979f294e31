/*
 * Pairs a SqlParameter with its column attribute, which first applies its input metadata to that
 * parameter.
 */
using System.Data.SqlClient;

namespace CYRIVO.DataGate.ADO
{
    internal class CursorFetchParameter
    {
        public CursorFetchParameter(SqlParameter param, SqlColAttr colAttr)
        {
            ColAttr = colAttr;
            ColAttr.SetInputParameterMetadata(param);
        
            Param = param;
        }
        
        public SqlParameter Param   { get; }
        public SqlColAttr   ColAttr { get; }
    }
}
