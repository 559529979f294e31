/*
 * Moves a print-device attribute table across a DataLink in both directions. A 32-bit flag word
 * naming the attributes present goes first. Then each value is written or read by a reflected
 * DotNetProg step, queued with its index from s_bitTable and run by Invoke. Peer version 67108879
 * is the dividing line: below it, the writer leaves out LeftMargin and TopMargin and the reader
 * forces bits 0x20000000 and 0x40000000 clear. Strings travel through NameBufWrap, enums and
 * booleans as single bytes, sizes and counts as shorts, and margins as longs.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.Providers;

namespace CYRIVO.DataGate.DataLink
{
    internal class PrintDevAttrWrap : Serializeable
    {
        /// <summary>
        /// Synchronized wrapper over the caller's table, so Read fills that object; each method
        /// unboxes its entry to one fixed type.
        /// </summary>
        private readonly Hashtable m_ht;

        /// <summary>
        /// Maps each name to the step index passed to DotNetProg.InsertStep and to its
        /// PrintDeviceAttrGiven bit. Each key names a public (DataLink, bool) method found with
        /// GetType().GetMethod, so a key and its method must be renamed together.
        /// </summary>
        private static readonly Dictionary<string, (int, PrintDeviceAttrGiven)> s_bitTable =
            new Dictionary<string, (int, PrintDeviceAttrGiven)>(17)
            {
                { "PrinterName", (10, PrintDeviceAttrGiven.PrinterName) },
                { "Orientation", (20, PrintDeviceAttrGiven.Orientation) },
                { "PaperSize",   (30, PrintDeviceAttrGiven.PaperSize) },
                { "PaperLength", (40, PrintDeviceAttrGiven.PaperLength) },
                { "PaperWidth",  (50, PrintDeviceAttrGiven.PaperWidth) },
                { "Scale",       (60, PrintDeviceAttrGiven.Scale) },
                { "Copies",      (70, PrintDeviceAttrGiven.Copies) },
                { "DefaultSource", (80, PrintDeviceAttrGiven.DefaultSource) },
                { "PrintQuality", (90, PrintDeviceAttrGiven.PrintQuality) },
                { "Color",       (100, PrintDeviceAttrGiven.Color) },
                { "Duplex",      (110, PrintDeviceAttrGiven.Duplex) },
                { "YResolution", (120, PrintDeviceAttrGiven.YResolution) },
                { "TTOption",    (130, PrintDeviceAttrGiven.TTOption) },
                { "Collate",     (140, PrintDeviceAttrGiven.Collate) },
                { "FormName",    (150, PrintDeviceAttrGiven.FormName) },
                { "LeftMargin",  (160, PrintDeviceAttrGiven.LeftMargin) },
                { "TopMargin",   (170, PrintDeviceAttrGiven.TopMargin) },
            };

        public PrintDevAttrWrap(PrintDevAttr ht) { m_ht = Hashtable.Synchronized(ht); }

        // Client to Server
        public void Write(DataLink dataLink)
        {
            var prog = new DotNetProg();
            PrintDeviceAttrGiven attrGiven = GetAttrGiven(dataLink, prog);
            // The flag word goes first, since the peer decodes it to choose which values to read;
            // Invoke then writes those values.
            dataLink.PutLong((int)attrGiven);
            prog.Invoke();
        }

        // Server to client
        public void Read(DataLink dataLink)
        {
            // After clearing, the table holds only the attributes the peer flags.
            m_ht.Clear();
            var prog = new DotNetProg();
            var attrGiven = (PrintDeviceAttrGiven)dataLink.GetLong();
            SetAttrGiven(attrGiven, dataLink, prog);
            prog.Invoke();
        }

        private void SetAttrGiven(PrintDeviceAttrGiven attrGiven, DataLink dl, DotNetProg prog)
        {
            var giveSet = new BitVector32((int)attrGiven);
            // For peers below 67108879, bits 0x20000000 and 0x40000000 are forced clear before
            // matching, so no read step is queued for them even if the word had them set.
            if ((int)dl.PeerVersion < 67108879)
            { 
                giveSet[0x20000000] = false;
                giveSet[0x40000000] = false;
            }

            foreach (string propName in s_bitTable.Keys)
            {
                var (idx, flag) = s_bitTable[propName];
                // The mask indexer is true only when every bit of the flag is set.
                if (giveSet[(int)flag])
                {
                    MethodInfo methInfo = GetType().GetMethod(propName);
                    prog.InsertStep(methInfo, this, new object[] { dl, false }, idx);
                }
            }
        }

        // Serialize attr flag for write
        private PrintDeviceAttrGiven GetAttrGiven(DataLink dl, DotNetProg prog)
        {
            var attrGiven = new BitVector32(0);

            // OfType drops non-string keys and Where drops names outside s_bitTable, so unknown
            // entries never reach the wire and cause no error.
            foreach (string name in m_ht.Keys.OfType<string>()
                                                                          .Where(n => s_bitTable.ContainsKey(n)))
            {
                // LeftMargin and TopMargin are skipped for peers below 67108879, with neither bit
                // nor step added. Example: Copies plus LeftMargin sent to a peer at 67108878 sets
                // only the Copies bit and queues one step, index 70.
                if ((int)dl.PeerVersion >= 67108879 || !(name == "LeftMargin" || name == "TopMargin"))
                {
                    var (idx, attrFlag) = s_bitTable[name];
                    attrGiven[(int)attrFlag] = true;

                    MethodInfo methInfo = GetType().GetMethod(name);
                    prog.InsertStep(methInfo, this, new object[] { dl, true }, idx);
                }
            }

            return (PrintDeviceAttrGiven)attrGiven.Data;
        }

        //// Printer Device Attributes

        public void PrinterName(DataLink dataLink, bool forWrite)
        {
            if (forWrite)
            {
                // A missing or non-string PrinterName reaches NameBufWrap as null rather than
                // failing at this cast.
                NameBufWrap printer = new NameBufWrap(m_ht["PrinterName"] as string);
                printer.Write(dataLink);
            }
            else
            {
                NameBufWrap printer = new NameBufWrap();
                printer.Read(dataLink);
                // The wrapper's characters are copied into a new string.
                m_ht["PrinterName"] = new string(printer.Value);
            }
        }

        public void Orientation(DataLink dataLink, bool forWrite)
        {
            if (forWrite)
            {
                PaperOrientation orientation = (PaperOrientation)m_ht["Orientation"];
                // Enums go out as a single byte and come back through the same enum cast.
                dataLink.PutByte((int)orientation);
            }
            else
            {
                PaperOrientation orientation = (PaperOrientation)dataLink.GetByte();
                m_ht["Orientation"] = orientation;
            }
        }

        public void PaperSize(DataLink dataLink, bool forWrite)
        {
            if (forWrite)
            {
                PaperSize paperSize = (PaperSize)m_ht["PaperSize"];
                dataLink.PutByte((int)paperSize);
            }
            else
            {
                PaperSize paperSize = (PaperSize)dataLink.GetByte();
                m_ht["PaperSize"] = paperSize;
            }
        }

        public void PaperLength(DataLink dataLink, bool forWrite)
        {
            if (forWrite)
            {
                // The entry must unbox as an int; it goes out as a short, as do the width, scale,
                // copies and YResolution.
                int length = (int)m_ht["PaperLength"];
                dataLink.PutShort(length);
            }
            else
            {
                int length = dataLink.GetShort();
                m_ht["PaperLength"] = length;
            }
        }

        public void PaperWidth(DataLink dataLink, bool forWrite)
        {
            if (forWrite)
            {
                int width = (int)m_ht["PaperWidth"];
                dataLink.PutShort(width);
            }
            else
            {
                int width = dataLink.GetShort();
                m_ht["PaperWidth"] = width;
            }
        }

        public void Scale(DataLink dataLink, bool forWrite)
        {
            if (forWrite)
            {
                int scale = (int)m_ht["Scale"];
                dataLink.PutShort(scale);
            }
            else
            {
                int scale = dataLink.GetShort();
                m_ht["Scale"] = scale;
            }
        }

        public void Copies(DataLink dataLink, bool forWrite)
        {
            if (forWrite)
            {
                int copies = (int)m_ht["Copies"];
                dataLink.PutShort(copies);
            }
            else
            {
                int copies = dataLink.GetShort();
                m_ht["Copies"] = copies;
            }
        }

        public void DefaultSource(DataLink dataLink, bool forWrite)
        {
            if (forWrite)
            {
                PaperSource source = (PaperSource)m_ht["DefaultSource"];
                dataLink.PutByte((int)source);
            }
            else
            {
                PaperSource source = (PaperSource)dataLink.GetByte();
                m_ht["DefaultSource"] = source;
            }
        }

        public void PrintQuality(DataLink dataLink, bool forWrite)
        {
            if (forWrite)
            {
                PrintQuality quality = (PrintQuality)m_ht["PrintQuality"];
                dataLink.PutByte((int)quality);
            }
            else
            {
                PrintQuality quality = (PrintQuality)dataLink.GetByte();
                m_ht["PrintQuality"] = quality;
            }
        }

        public void Color(DataLink dataLink, bool forWrite)
        {
            if (forWrite)
            {
                bool color = (bool)m_ht["Color"];
                // Booleans travel as one byte, 1 for true; on read, any nonzero byte counts as
                // true.
                dataLink.PutByte(color ? 1 : 0);
            }
            else
            {
                bool color = (dataLink.GetByte() != 0);
                m_ht["Color"] = color;
            }
        }

        public void Duplex(DataLink dataLink, bool forWrite)
        {
            if (forWrite)
            {
                PrintDuplex duplex = (PrintDuplex)m_ht["Duplex"];
                dataLink.PutByte((int)duplex);
            }
            else
            {
                PrintDuplex duplex = (PrintDuplex)dataLink.GetByte();
                m_ht["Duplex"] = duplex;
            }
        }

        public void YResolution(DataLink dataLink, bool forWrite)
        {
            if (forWrite)
            {
                int yRes = (int)m_ht["YResolution"];
                dataLink.PutShort(yRes);
            }
            else
            {
                int yRes = dataLink.GetShort();
                m_ht["YResolution"] = yRes;
            }
        }

        public void TTOption(DataLink dataLink, bool forWrite)
        {
            if (forWrite)
            {
                PrintTrueType tt = (PrintTrueType)m_ht["TTOption"];
                dataLink.PutByte((int)tt);
            }
            else
            {
                PrintTrueType tt = (PrintTrueType)dataLink.GetByte();
                m_ht["TTOption"] = tt;
            }
        }

        public void Collate(DataLink dataLink, bool forWrite)
        {
            if (forWrite)
            {
                bool collate = (bool)m_ht["Collate"];
                dataLink.PutByte(collate ? 1 : 0);
            }
            else
            {
                bool collate = dataLink.GetByte() != 0;
                m_ht["Collate"] = collate;
            }
        }

        public void FormName(DataLink dataLink, bool forWrite)
        {
            if (forWrite)
            {
                // A missing or non-string FormName is passed as null, as with PrinterName.
                NameBufWrap form = new NameBufWrap(m_ht["FormName"] as string);
                form.Write(dataLink);
            }
            else
            {
                NameBufWrap form = new NameBufWrap();
                form.Read(dataLink);
                m_ht["FormName"] = new string(form.Value);
            }

        }

        public void LeftMargin(DataLink dataLink, bool forWrite)
        {
            if (forWrite)
            {
                int left = (int)m_ht["LeftMargin"];
                // The margins are the only print-device values sent as 32-bit longs.
                dataLink.PutLong(left);
            }
            else
            {
                m_ht["LeftMargin"] = dataLink.GetLong();
            }
        }

        public void TopMargin(DataLink dataLink, bool forWrite)
        {
            if (forWrite)
            {
                int top = (int)m_ht["TopMargin"];
                dataLink.PutLong(top);
            }
            else
            {
                int top = dataLink.GetLong();
                m_ht["TopMargin"] = top;
            }
        }
    }
}
