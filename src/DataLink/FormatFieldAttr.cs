/*
 * Converts one field definition to and from the stream as six parts in a fixed order: name string,
 * field type and length, field text, default value, headings and reference information. Each part
 * is handled by its own converter over the field element, and Read creates that element first and
 * replays the same order. The type comes before the default value because DefaultValueNode needs
 * the field type to recognize Char-field hex literals. FieldLength comes from the FormatFieldType
 * built over the field element, which Read replaces with one over the newly read element.
 */
using System.Xml;
using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.DataLink
{
    internal class FormatFieldAttr : XmlElementConverter
    {
        private static CYRIVO.DataGate.Common.TextElement txtElemName;
        private static CYRIVO.DataGate.Common.FormatFieldAttrElement name;
        private FormatFieldType fft;
        /// <summary>
        /// Passed to ReferenceNode; when true, Write sends an empty reference even if a reference
        /// element exists.
        /// </summary>
        private bool skipRefInfo;

        static FormatFieldAttr()
        {
            name = new CYRIVO.DataGate.Common.FormatFieldAttrElement();
            // The text element name takes the field element's namespace, so text children share
            // that namespace.
            txtElemName = new CYRIVO.DataGate.Common.TextElement(name.NamespaceURI);
        }

        public FormatFieldAttr(XmlNode container, bool skipRefInfo)
            : base(container, name)
        {
            fft = new FormatFieldType(Element);
            this.skipRefInfo = skipRefInfo;
        }

        public int FieldLength
        {
            get
            {
                return fft.FieldLength;
            }
        }

        //----------------------------------------------------------------
        //  Persistance handling
        //----------------------------------------------------------------
        public override void Write(DataLink dl)
        {
            // Write field name.
            PersistStrWrap psw = new PersistStrWrap(GetAttribute("name"));
            psw.Write(dl);

            // Write field length
            fft.Write(dl);

            // Write field text
            FileDefText fileDefText = new FileDefText(Element, txtElemName);
            fileDefText.Write(dl);

            // Write default value
            DefaultValueNode defValueHolder = new DefaultValueNode(Element, fft.FieldType);
            // Needs fft.FieldType, which is why the type part is written before this one.
            defValueHolder.Write(dl);

            // Write headings
            HeadingsElement headings = new HeadingsElement(Element);
            headings.Write(dl);

            // Write reference node info
            ReferenceNode refNode = new ReferenceNode(Element, skipRefInfo);
            refNode.Write(dl);
        }

        public override void Read(DataLink dl)
        {
            CreateElement();

            // Read field name.
            PersistStrWrap psw = new PersistStrWrap();
            psw.Read(dl);
            SetAttribute("name", psw);

            // Read field length
            fft = new FormatFieldType(Element);
            // fft is rebuilt over the new element so FieldType and FieldLength reflect the values
            // just read and can feed DefaultValueNode below.
            fft.Read(dl);

            // Read field text
            FileDefText fileDefText = new FileDefText(Element, txtElemName);
            fileDefText.Read(dl);

            // Read default value
            DefaultValueNode defValueHolder = new DefaultValueNode(Element, fft.FieldType);
            defValueHolder.Read(dl);

            // Read headings
            HeadingsElement headings = new HeadingsElement(Element);
            headings.Read(dl);

            // Read reference node info
            ReferenceNode refNode = new ReferenceNode(Element, skipRefInfo);
            refNode.Read(dl);
        }
    }
}
