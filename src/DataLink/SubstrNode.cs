/*
 * Converts a substring element to and from the stream as a short source file index, a nested
 * field-attribute block, then shorts for the source position, start and end. Read consumes them in
 * the same order and stores each as an attribute.
 */
using System.Xml;
using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.DataLink
{
    internal class SubstrNode : XmlElementConverter
    {
        private static CYRIVO.DataGate.Common.SubstrElement name = new CYRIVO.DataGate.Common.SubstrElement();
        public SubstrNode(XmlNode container) : base(container, name)
        {
        }

        //----------------------------------------------------------------
        //  Persistance handling
        //----------------------------------------------------------------
        public override void Write(DataLink dl)
        {
            dl.PutShort(int.Parse(GetAttribute("srcFileIndex"))); // source file index

            FormatFieldAttr fieldHolder = new FormatFieldAttr(Element, false);
            fieldHolder.Write(dl);

            dl.PutShort(int.Parse(GetAttribute("srcPosition"))); // source file position
            // start and end must be integer text, as int.Parse throws otherwise, and each is sent
            // as a short.
            dl.PutShort(int.Parse(GetAttribute("start")));
            dl.PutShort(int.Parse(GetAttribute("end")));
        }

        public override void Read(DataLink dl)
        {
            CreateElement();

            SetAttribute("srcFileIndex", dl.GetShort()); // source file index

            FormatFieldAttr fieldHolder = new FormatFieldAttr(Element, false);
            fieldHolder.Read(dl);

            SetAttribute("srcPosition", dl.GetShort()); // source file position
            SetAttribute("start", dl.GetShort());
            SetAttribute("end", dl.GetShort());
        }
    }
}
