/*
 * Data set whose tables come from a FileAttr: the constructor has fa.ToDataSet fill the set and
 * then runs InitializeCommon, which is why both Initialize overrides stay empty.
 */
using System.Runtime.Serialization.Formatters;
using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.Client {
  internal abstract class GenericAdgDataSet : AdgDataSet {
    private readonly FileAttr m_fa;
    private readonly DataSetOptions m_dataSetOptions;

    /// <summary>
    /// Rebuilds from the source set's name, FileAttr and options.
    /// </summary>
    protected GenericAdgDataSet(GenericAdgDataSet gads)
      : this(gads.DataSetName, gads.m_fa, gads.m_dataSetOptions) {
    }

    public GenericAdgDataSet(string name, FileAttr fa, DataSetOptions opts) : base (name) {
      m_fa = fa;
      m_dataSetOptions = opts;
      fa.ToDataSet(this, m_dataSetOptions);
      InitializeCommon();
    }

    public override void Initialize() { }
    public override void InitializeFormats() { }
  }
}
