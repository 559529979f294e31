namespace CYRIVO.DataGate.Client
{
  using System;
  using System.ComponentModel;
  /// <summary>
  /// Package designates all decimal data (both fields and parameters) as decimal, unless
  /// this attribute is attached to the data member. In that case, it is a zone-decimal
  /// </summary>
  [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = true, Inherited = true)]
  [EditorBrowsable(EditorBrowsableState.Never)]
  public class FixedDecimalAttribute : Attribute
  {
    /// <summary>
    /// Precision and Scale are stored as given; the constructor applies no range check or ordering
    /// between them.
    /// </summary>
    public FixedDecimalAttribute(int prec, int scale)
    {
      Precision = prec;
      Scale = scale;
    }

    public virtual int Precision { get; }
    public virtual int Scale { get; }
  }
}
