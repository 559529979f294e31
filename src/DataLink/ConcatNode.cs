/*
 * Writes a concat element as a short count of its concat-base children, followed by each child's
 * block. Read rebuilds the element and its children from that count, and a zero count creates no
 * concat element at all.
 */
using System.Xml;
using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.DataLink
{
    internal class ConcatNode : XmlElementConverter
    {
        private static CYRIVO.DataGate.Common.ConcatElement name = new CYRIVO.DataGate.Common.ConcatElement();

        public ConcatNode(XmlNode container) : base(container, name) {}

        //----------------------------------------------------------------
        //  Persistance handling
        //----------------------------------------------------------------
        public override void Write(DataLink dl)
        {
            // Read uses this count to decide how many child blocks to consume, so it has to equal
            // the number of blocks the loop writes.
            dl.PutShort(GetChildCount(ConcatBaseElement.name, NameSpaceUri));
            ConcatBaseNode cbn = new ConcatBaseNode(Element);
            while (cbn.Element != null)
                cbn.Write(dl);
        }

        public override void Read(DataLink dl)
        {
            int cBaseFields = dl.GetShort();
            if (cBaseFields > 0)
            {
                CreateElement();

                //  get and stuff the <concatBase> elements first
                ConcatBaseNode cbn = new ConcatBaseNode(Element);
                for (int i = 0; i < cBaseFields; i++)
                    cbn.Read(dl);
            }
        }
    }
}
