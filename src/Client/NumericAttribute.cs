/*
 * Attribute that can be applied to any target and only stores the byte precision and scale given
 * to its constructor.
 */
namespace CYRIVO.DataGate.Client
{
  using System;
  using System.Data.SqlTypes;

  [AttributeUsage( AttributeTargets.All )]
  public class NumericAttribute : Attribute
  {
    public NumericAttribute( byte precision , byte scale )
    { this.Precision = precision ;
      this.Scale     = scale ;
    }
    public byte Precision { get ; }
    public byte Scale     { get ; }
  }
}
