/*
 * Handles the optional print-data part of a print field: a presence byte, then a field description
 * made of a caption string, field type, text, default value, headings and reference information.
 * Write always sends an empty caption and the reference part. Read consumes every part so the
 * stream stays aligned, but keeps only the field-type element under the print-data element. The
 * caption is discarded, and the text, default-value, headings and reference elements are removed
 * after reading. FieldLength is the nested field type's byte length, cached in cDataBytes.
 */
using CYRIVO.DataGate.Common;
using System.Xml;

namespace CYRIVO.DataGate.DataLink
{
    internal class PrintDataElement : XmlElementConverter
    {
        private static CYRIVO.DataGate.Common.PrintDataElement name;
        private static CYRIVO.DataGate.Common.TextElement txtElemName;
        /// <summary>
        /// Cached byte length of the nested field type; 0 means it is not yet known.
        /// </summary>
        private int cDataBytes;

        static PrintDataElement()
        {
            name = new CYRIVO.DataGate.Common.PrintDataElement();
            txtElemName = new CYRIVO.DataGate.Common.TextElement(name.NamespaceURI);
        }

        public PrintDataElement(XmlNode container)
            : base(container, name)
        {
            cDataBytes = 0;
        }

        public int FieldLength
        {
            get
            {
                // Computed only while the cache is zero and an element exists; otherwise the
                // cached value, possibly 0, is returned.
                if (!(cDataBytes != 0 || Element == null))
                {
                    FormatFieldType formatFieldType = new FormatFieldType(Element);
                    cDataBytes = formatFieldType.FieldLength;
                }
                return cDataBytes;
            }
        }

        //----------------------------------------------------------------
        //  Persistance handling
        //----------------------------------------------------------------
        public override void Write(DataLink dl)
        {
            bool hasPrintData = Element != null;
            // The presence byte is 1 when a print-data element exists. It is 0 when none exists,
            // and then nothing else follows.
            dl.PutByte(hasPrintData ? 1 : 0);

            if (hasPrintData)
            {
                //  Caption attribute (print data does not have caption, normally)
                PersistStrWrap psw = new PersistStrWrap(string.Empty);
                psw.Write(dl);

                FormatFieldType formatFieldType = new FormatFieldType(Element);
                formatFieldType.Write(dl);

                FileDefText fileDefText = new FileDefText(Element, txtElemName);
                fileDefText.Write(dl);

                DefaultValueNode defValueHolder = new DefaultValueNode(Element, formatFieldType.FieldType);
                defValueHolder.Write(dl);

                HeadingsElement headings = new HeadingsElement(Element);
                headings.Write(dl);

                ReferenceNode refNode = new ReferenceNode(Element, false);
                refNode.Write(dl);
            }
        }

        public override void Read(DataLink dl)
        {
            if (dl.GetByte() != 0)
            {
                CreateElement();

                //  Caption attribute
                PersistStrWrap psw = new PersistStrWrap();
                psw.Read(dl);

                FormatFieldType formatFieldType = new FormatFieldType(Element);
                formatFieldType.Read(dl);
                // Caching the length here lets FieldLength answer without building another
                // FormatFieldType.
                cDataBytes = formatFieldType.FieldLength;

                FileDefText fileDefText = new FileDefText(Element, txtElemName);
                fileDefText.Read(dl);

                // always need to remove the child element first
                if (fileDefText.Element != null)
                    Element.RemoveChild(fileDefText.Element);

                // The default value needs the field type just read in order to recognize Char hex
                // literals.
                DefaultValueNode defValueHolder = new DefaultValueNode(Element, formatFieldType.FieldType);
                defValueHolder.Read(dl);

                // always need to remove the child element first
                if (defValueHolder.Element != null)
                    Element.RemoveChild(defValueHolder.Element);

                HeadingsElement headings = new HeadingsElement(Element);
                headings.Read(dl);

                // always need to remove the child element first
                if (headings.Element != null)
                    Element.RemoveChild(headings.Element);

                ReferenceNode refNode = new ReferenceNode(Element, false);
                refNode.Read(dl);

                // always need to remove the child element first
                if (refNode.Element != null)
                    Element.RemoveChild(refNode.Element);
            }
        }
    }
}
