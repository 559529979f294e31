using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.Common
{
   /// <summary>
   /// Element Field Format class for vector (variable-length) field types: S, SZ
   /// </summary>
   internal abstract class VectorFieldTypeElement : FormatFieldTypeElement
   {
      /// <summary>
      /// Attribute name that marks a variable-length field as stored outside the row.
      /// </summary>
      public const string OutOfRowAtt = "outOfRow";

      #region Constructor

      /// <summary>
      /// Passes the data type and element name straight to the base class.
      /// </summary>
      public VectorFieldTypeElement(string dt, string elemName)
         : base(dt, elemName)
      {
      }

      #endregion Constructor

   }
}
