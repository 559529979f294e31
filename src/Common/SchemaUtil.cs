/*
 * Maps DataTypes values to and from schema field-type element names through
 * FormatFieldTypeElement; the XmlElement overload wraps the element's name and reuses the
 * name-based lookup.
 */
using System.ComponentModel;
using System.Xml;

namespace CYRIVO.DataGate.Common {
   [EditorBrowsable(EditorBrowsableState.Never)]
   public static class SchemaUtil {
      public static ISchemaElementName GetFieldTypeElementFromType(DataTypes dt) {
         return (FormatFieldTypeElement.GetElementName(dt) as SchemaElementName).Copy();
      }
      public static DataTypes GetTypeFromFieldTypeElement(ISchemaElementName name) {

         // Only the local name drives the lookup, so the namespace carried by the name has no
         // effect on the result.
         return FormatFieldTypeElement.GetElementType(name.LocalName);
      }
      public static DataTypes GetTypeFromFieldTypeElement(XmlElement fte) {

         SchemaElementName name = new SchemaElementName(fte.LocalName, fte.NamespaceURI);
         return GetTypeFromFieldTypeElement(name);
      }
   }
}
