/*
 * Attribute that marks a field or property with a DataTypes value and an integer subtype; a member
 * may carry several.
 */
namespace CYRIVO.DataGate.Client
{

  [System.AttributeUsage(System.AttributeTargets.Property|System.AttributeTargets.Field, AllowMultiple = true)]
  [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
  public class PrintTypeAttribute : System.Attribute
  {
    /// <summary>
    /// The one-argument form stores -1 as the subtype.
    /// </summary>
    public PrintTypeAttribute(CYRIVO.DataGate.Common.DataTypes dt)
        : this(dt, -1)
    {}
    public PrintTypeAttribute(CYRIVO.DataGate.Common.DataTypes dt, int st)
    {
      DataType = dt;
      SubType  = st ;
    }
    public CYRIVO.DataGate.Common.DataTypes DataType { get; }
    public int SubType { get; }
  }
}
