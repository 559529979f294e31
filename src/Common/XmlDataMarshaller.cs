/*
 * Converts one row of column values to and from attributes of a single XML element, naming each
 * attribute f followed by the column's zero-based position. Writing continues past bad columns and
 * throws only the first failure, after the element has been closed. Reading stops at the first
 * column that fails.
 */
namespace CYRIVO.DataGate.Common
{
   using System;
   using System.Collections;
   using System.Collections.Generic;
   using System.Globalization;
   using System.Xml;


   internal static class XmlDataMarshaller
   {
      public static void ToXml(IEnumerable<IColumnData> aDataFields, XmlWriter xw, string fmtName)
      {
         FormatException ex = null;
         xw.WriteStartElement(fmtName);
         int i = 0;
         foreach (IColumnData columnData in aDataFields)
         {
            try
            {
               string xmlString = columnData.ToXmlString();
               // A null string omits the attribute but still uses up its index, so positions stay
               // aligned: with three columns and a null second value, f0 and f2 are written.
               if (xmlString != null)
               {
                  xw.WriteStartAttribute('f' + i.ToString(CultureInfo.InvariantCulture));
                  xw.WriteString(xmlString);
                  xw.WriteEndAttribute();
               }
            }
            catch (Exception e) when (e is ArgumentNullException || e is ArgumentException || e is InvalidOperationException || e is XmlException || e is System.Text.EncoderFallbackException || e is OverflowException || e is NotSupportedException || e is FormatException)
            {
               // Keeping only the first failure lets the remaining columns and the end tag still
               // be written.
               if (ex == null)
                  ex = new FormatException("Invalid data was encountered for column \"" + columnData.ColumnName + "\". Subsequent columns of this row may not contain reliable data.", e);
            }
            ++i;
         }
         xw.WriteEndElement();
         if (ex != null)
            throw ex;
      }

      public static void FromXml(IEnumerable<IColumnData> aDataFields, XmlReader reader)
      {
         int i = 0;
         foreach (IColumnData columnData in aDataFields)
         {
            try
            {
               string attrName = 'f' + i.ToString(CultureInfo.InvariantCulture);
               // A missing attribute gives null from the reader, which is passed to the column
               // unchanged.
               string xmlString = reader[attrName];
               columnData.FromXmlString(xmlString);
            }
            catch (Exception e)
            {
               throw new FormatException("Invalid data was encountered for field \"" + columnData.ColumnName + "\". Further details available in the InnerException. This format or key cannot be passed to the data provider. ", e);
            }
            ++i;
         }
      }
   }
}
