/*
 * Converts one concat-base element to and from the DataLink stream. It is sent as a short source
 * file index, a nested field-attribute block and a short source position, and Read takes the same
 * three parts in the same order. Write ends by moving to the next sibling element, so ConcatNode
 * can write every concat-base child with one converter.
 */
using CYRIVO.DataGate.Common;
using System.Xml;

namespace CYRIVO.DataGate.DataLink
{
    internal class ConcatBaseNode : XmlElementConverter
    {
        private static CYRIVO.DataGate.Common.ConcatBaseElement name = new CYRIVO.DataGate.Common.ConcatBaseElement();

        public ConcatBaseNode(XmlNode container) : base(container, name)
        {
        }

        //----------------------------------------------------------------
        //  Persistance handling
        //----------------------------------------------------------------
        public override void Write(DataLink dl)
        {
            // int.Parse throws if the attribute text is not an integer, so srcFileIndex and
            // srcPosition must both hold numbers.
            dl.PutShort(int.Parse(GetAttribute("srcFileIndex"))); // source file index

            FormatFieldAttr fieldHolder = new FormatFieldAttr(Element, false);
            fieldHolder.Write(dl);

            dl.PutShort(int.Parse(GetAttribute("srcPosition"))); // source file position

            // ConcatNode's write loop depends on this step to reach the next concat-base sibling
            // and to stop once Element becomes null.
            NextElement();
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
