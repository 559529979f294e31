/*
 * Converts a copy element to and from the stream as a short source file index, a nested
 * field-attribute block and a short source position, in the same order both ways. Unlike
 * ConcatBaseNode, Write does not move on to a sibling afterward.
 */
using System.Xml;
using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.DataLink
{
    internal class CopyNode : XmlElementConverter
    {
        private static CYRIVO.DataGate.Common.CopyElement name = new CYRIVO.DataGate.Common.CopyElement();

        public CopyNode(XmlNode container) : base(container, name)
        {
        }

        //----------------------------------------------------------------
        //  Persistance handling
        //----------------------------------------------------------------
        public override void Write(DataLink dl)
        {
            // int.Parse throws unless the attribute text is an integer, so a copy element needs
            // numeric srcFileIndex and srcPosition attributes.
            dl.PutShort(int.Parse(GetAttribute("srcFileIndex"))); // source file index

            FormatFieldAttr fieldHolder = new FormatFieldAttr(Element, false);
            fieldHolder.Write(dl);

            dl.PutShort(int.Parse(GetAttribute("srcPosition"))); // source file position
        }

        public override void Read(DataLink dl)
        {
            CreateElement();

            SetAttribute("srcFileIndex", dl.GetShort()); // source file index

            FormatFieldAttr fieldHolder = new FormatFieldAttr(Element, false);
            fieldHolder.Read(dl);

            SetAttribute("srcPosition", dl.GetShort()); // source file position
        }
    }
}
