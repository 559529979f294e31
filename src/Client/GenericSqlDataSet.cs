/*
 * SQL data set built from a FileAttr; Clone rebuilds it from the same name, FileAttr and options.
 */
using System.Runtime.Serialization.Formatters;
using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.Client {
  internal class GenericSqlDataSet : GenericAdgDataSet {
    protected GenericSqlDataSet(GenericSqlDataSet gdlds) : base(gdlds) { }
    public GenericSqlDataSet(string name, FileAttr fa, DataSetOptions opts) : base(name, fa, opts) { }
    public override System.Data.DataSet Clone() {
      return new GenericSqlDataSet(this);
    }
  }
}
