/*
 * Moves up to three column headings between sibling heading elements and the stream, as a count
 * byte followed by one string per heading. Each heading is trimmed and cut to 32 characters on
 * both write and read. Read drops trailing empty headings, so blank headings at the end produce no
 * elements.
 */
using System;
using System.Xml;
using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.DataLink
{
	internal class HeadingsElement : XmlElementConverter
	{
        private static CYRIVO.DataGate.Common.HeadingsElement name = new CYRIVO.DataGate.Common.HeadingsElement();
		public HeadingsElement(XmlNode container) : base (container, name)
        {
        }

        private string ReadHeading(DataLink dl)
        {
            PersistStrWrap val = new PersistStrWrap();
            val.Read(dl);
            string trimmed = val.Value.Trim();
            // Example: "  Customer number  " becomes "Customer number", and longer text keeps its
            // first 32 characters.
            return trimmed.Substring(0, Math.Min(32, trimmed.Length));
        }

        private void WriteHeading(string val, DataLink dl)
        {
            string trimmed = val.Trim();
            trimmed = trimmed.Substring(0, Math.Min(32, trimmed.Length));
            PersistStrWrap h = new PersistStrWrap(trimmed);
            h.Write(dl);
        }

        //----------------------------------------------------------------
        //  Persistance handling
        //----------------------------------------------------------------
        public override void Write(DataLink dl)
        {
            // get the heading values
            int size=0;
            string[] values = new string[3];
            // At most three headings are collected, and any further sibling elements are ignored.
            while (Element != null && size < values.Length)
            {
                values[size++] = GetElementText();
                NextElement();
            }
            dl.PutByte(size);
            for (int i=0;i < size;i++) {
                WriteHeading(values[i], dl);
            }
        }

        public override void Read(DataLink dl)
        {
            // Every counted string is read, even those later dropped, so the stream stays aligned.
            string[] values = new string[dl.GetByte()];
            for (int i = 0; i < values.Length; i++)
                values[i] = ReadHeading(dl);

            //  Eliminate trailing empty strings
            int j;
            // j ends at the last non-empty heading, or at -1 when all are empty, in which case no
            // element is created. Empty headings before a non-empty one are kept.
            for (j = values.Length - 1; j > -1; j--) {
                if (values[j] != string.Empty) break;
            }

            for (int i = 0; i <= j; i++) {
                CreateElement();
                SetElementText(values[i]);
            }

        }
    }
}
