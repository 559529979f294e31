/*
 * Moves a file-open attribute table across a DataLink in both directions. The sender builds a
 * 32-bit flag word with one bit per attribute present and sends it. It then runs a DotNetProg
 * whose steps, found by reflection from the s_bitTable names, each write one value. The receiver
 * reads the word, queues the matching steps in read mode and runs them to refill the table. Prompt
 * and ProcessMacros are not table bits; they travel packed in one print-setup value through
 * ASNAINTERNAL_PrintSetup, and the width of that value depends on the peer version.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Reflection;
using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.Providers;

namespace CYRIVO.DataGate.DataLink
{
    internal class OpenAttr : Serializeable
    {
        [Flags]
        public enum OpenAttrGiven : uint
        {
            dgAG_FileLocks      = 0x00000001,
            dgAG_ShareType      = 0x00000002,
            dgAG_InhibitWrite   = 0x00000004,
            dgAG_BlockingFactor = 0x00000008,
            dgAG_WaitForFile    = 0x00000010,
            dgAG_WaitForRecord  = 0x00000020,
            dgAG_WaitForEOF     = 0x00000040,
            dgAG_CheckFormatID  = 0x00000080,
            dgAG_ServerCursor   = 0x00000100,
            dgAG_DocumentName   = 0x00001000,
            dgAG_PrintSetup     = 0x00002000,
            dgAG_Prompt         = 0x00002000,
            dgAG_PrintDeviceAttr= 0x00004000,
            dgAG_ProcessMacros  = 0x00008000,
        }

        /// <summary>
        /// Bits of the separate print-setup value, built from the table's boolean Prompt and
        /// ProcessMacros entries and split back into them on read.
        /// </summary>
        internal enum PrintAttrFlags : uint
        {
            dgPA_Prompt         =  0x00000001,
            dgPA_ProcessMacros  =  0x00000002
        }

        /// <summary>
        /// Synchronized wrapper over the table passed in, so values read from the peer land in the
        /// caller's object; each method unboxes its entry to one fixed type.
        /// </summary>
        private readonly Hashtable m_ht;

        /// <summary>
        /// Maps an attribute name to the step index given to DotNetProg.InsertStep and to the flag
        /// bit that announces it. Each key names a public method of this class, looked up with
        /// GetType().GetMethod, so a key and its method must be renamed together. The listing order
        /// differs from the index order: FormatIDs, with index 80, is listed third.
        /// </summary>
        private static readonly Dictionary<string, (int, OpenAttrGiven)> s_bitTable =
            new Dictionary<string, (int, OpenAttrGiven)>(12)
            {
                { "FileLocks",      (10, OpenAttrGiven.dgAG_FileLocks)},
                { "ShareTypes",     (20, OpenAttrGiven.dgAG_ShareType)},
                { "FormatIDs",      (80, OpenAttrGiven.dgAG_CheckFormatID)},
                { "InhibitWrite",   (30, OpenAttrGiven.dgAG_InhibitWrite)},
                { "ServerCursor",   (35, OpenAttrGiven.dgAG_ServerCursor) },
                { "BlockingFactor", (40, OpenAttrGiven.dgAG_BlockingFactor)},
                { "WaitForFile",    (50, OpenAttrGiven.dgAG_WaitForFile)},
                { "WaitForRecord",  (60, OpenAttrGiven.dgAG_WaitForRecord)},
                { "WaitForEOF",     (70, OpenAttrGiven.dgAG_WaitForEOF)},
                { "DocumentName",   (90, OpenAttrGiven.dgAG_DocumentName) },
                { "ASNAINTERNAL_PrintSetup", (100, unchecked((OpenAttrGiven)0xFFFFFFFF)) },
                { "PrintDeviceAttributes", (110, OpenAttrGiven.dgAG_PrintDeviceAttr)}
            };

        public OpenAttr(FileOpenAttr ht) { m_ht = Hashtable.Synchronized(ht); }

        // Client to Server
        public void Write(DataLink dataLink)
        {
            DotNetProg prog = new DotNetProg();
            OpenAttrGiven attrGiven = GetAttrGiven(dataLink, prog);
            // The flag word must come before every value, because Read decodes it first to decide
            // which values to expect; Invoke then runs the queued write steps.
            dataLink.PutLong((int)attrGiven);
            prog.Invoke();
        }

        // Server to client
        public void Read(DataLink dataLink)
        {
            // Clearing first leaves the table holding only what the peer sent, plus the two print
            // entries when the print-setup step runs.
            m_ht.Clear();
            DotNetProg prog = new DotNetProg();
            OpenAttrGiven attrGiven = (OpenAttrGiven)(uint)dataLink.GetLong();
            SetAttrGiven(attrGiven, dataLink, prog);
            prog.Invoke();
        }

        private void SetAttrGiven(OpenAttrGiven attrGiven, DataLink dl, DotNetProg prog)
        {
            BitVector32 giveSet = new BitVector32((int)attrGiven);
            foreach (string propName in s_bitTable.Keys)
            {
                var (idx, flag) = s_bitTable[propName];
                // BitVector32's mask indexer is true only when every bit of the mask is set, so
                // the all-ones ASNAINTERNAL_PrintSetup entry matches only a word with every bit
                // set.
                if (giveSet[(int)flag])
                {
                    MethodInfo methInfo = GetType().GetMethod(propName);
                    prog.InsertStep(methInfo, this, new object[] { dl, false }, idx);
                }
            }

            // The print-setup value is expected when the peer version exceeds 67108884 or the
            // received word has the dgPA_Prompt bit (value 1) set; the flags argument passed as 0
            // is replaced by what the method reads.
            if ((int)dl.PeerVersion > 67108884 || giveSet[(int)PrintAttrFlags.dgPA_Prompt])
            {
                int idx = s_bitTable["ASNAINTERNAL_PrintSetup"].Item1;
                MethodInfo methInfo = GetType().GetMethod("ASNAINTERNAL_PrintSetup");
                prog.InsertStep(methInfo, this, new object[] { dl, false, (PrintAttrFlags)0u }, idx);
            }

        }

        // Serialize attr flag for write
        private OpenAttrGiven GetAttrGiven(DataLink dl, DotNetProg prog)
        {
            BitVector32 attrGiven = new BitVector32(0);
            BitVector32 printFlags = new BitVector32(0);

            // Every key must be a string: 'as' turns any other key into null, which
            // Dictionary.ContainsKey rejects with ArgumentNullException. Entries that are neither
            // table names nor a true Prompt or ProcessMacros are skipped without error.
            foreach (DictionaryEntry de in m_ht)
            {
                string name = de.Key as string;

                if (s_bitTable.ContainsKey(name))
                {
                    var (idx, attrFlag) = s_bitTable[name];
                    attrGiven[(int)attrFlag] = true;

                    MethodInfo methInfo = GetType().GetMethod(name);
                    prog.InsertStep(methInfo, this, new object[] { dl, true }, idx);
                }
                else if (name == "ProcessMacros"
                         && de.Value is bool pm
                         && pm)
                {
                    printFlags[(int)PrintAttrFlags.dgPA_ProcessMacros] = true;
                }
                else if (name == "Prompt"
                         && de.Value is bool p
                         && p)
                {
                    printFlags[(int)PrintAttrFlags.dgPA_Prompt] = true;
                }
            }

            // Example: a table with FileLocks, BlockingFactor and Prompt = true gives flag word
            // 0x9, printFlags 1 and steps at indexes 10, 40 and 100. With Prompt false and a peer
            // at or below 67108884, no print-setup value is sent.
            if ((int)dl.PeerVersion > 67108884 || printFlags[(int)PrintAttrFlags.dgPA_Prompt])
            {
                int idx = s_bitTable["ASNAINTERNAL_PrintSetup"].Item1;
                MethodInfo methInfo = GetType().GetMethod("ASNAINTERNAL_PrintSetup");
                prog.InsertStep(methInfo, this, new object[] { dl, true, (PrintAttrFlags)printFlags.Data }, idx);
            }

            return (OpenAttrGiven)attrGiven.Data;
        }

        //// Open Attributes

        public void FileLocks(DataLink dataLink, bool forWrite)
        {
            if (forWrite)
            {
                // Enum attributes go out as a single byte and come back through the same enum
                // cast.
                dataLink.PutByte((int)(FileLocks)m_ht["FileLocks"]);
            }
            else
            {
                m_ht["FileLocks"] = (FileLocks)dataLink.GetByte();
            }
        }

        public void ShareTypes(DataLink dataLink, bool forWrite)
        {
            if (forWrite)
            {
                dataLink.PutByte((int)(ShareTypes)m_ht["ShareTypes"]);
            }
            else
            {
                m_ht["ShareTypes"] = (ShareTypes)dataLink.GetByte();
            }
        }
        public void InhibitWrite(DataLink dataLink, bool forWrite)
        {
            if (forWrite)
            {
                // Booleans travel as one byte, 1 for true; on read, any nonzero byte counts as
                // true.
                dataLink.PutByte((bool)m_ht["InhibitWrite"] ? 1 : 0);
            }
            else
            {
                m_ht["InhibitWrite"] = dataLink.GetByte() != 0;
            }
        }

        public void ServerCursor(DataLink dataLink, bool forWrite)
        {
            // With a peer below 101122048 this step neither writes nor reads, whether or not its
            // flag bit was sent.
            if ((int)dataLink.PeerVersion < 101122048) return;
            if (forWrite)
            {
                dataLink.PutByte((int)(ServerCursors)m_ht["ServerCursor"]);
            }
            else
            {
                m_ht["ServerCursor"] = (ServerCursors)dataLink.GetByte();
            }
        }

        public void FormatIDs(DataLink dataLink, bool forWrite)
        {
            if (forWrite)
            {
                // The count goes out as a short, then the first 20 bytes of each id. The reader
                // sizes its array from that count, so a count of 0 yields an empty array.
                byte[][] formats = (byte[][])m_ht["FormatIDs"];

                dataLink.PutShort(formats.Length);
                for (int i = 0; i < formats.Length; ++i)
                {
                    dataLink.PutBytes(formats[i], 0, 20);
                }
            }
            else
            {
                byte[][] formats = new byte[dataLink.GetShort()][];
                for (int i = 0; i < formats.Length; ++i)
                {
                    formats[i] = new byte[Constants.FormatIDLength];
                    dataLink.GetBytes(formats[i], 0, Constants.FormatIDLength);
                }
                m_ht["FormatIDs"] = formats;
            }
        }

        public void BlockingFactor(DataLink dataLink, bool forWrite)
        {
            if (forWrite)
            {
                // BlockingFactor is a 32-bit long on the wire; the three wait values below are
                // shorts.
                dataLink.PutLong((int)m_ht["BlockingFactor"]);
            }
            else
            {
                m_ht["BlockingFactor"] = dataLink.GetLong();
            }
        }

        public void WaitForFile(DataLink dataLink, bool forWrite)
        {
            if (forWrite)
            {
                dataLink.PutShort((int)m_ht["WaitForFile"]);
            }
            else
            {
                m_ht["WaitForFile"] = dataLink.GetShort();
            }
        }

        public void WaitForRecord(DataLink dataLink, bool forWrite)
        {
            if (forWrite)
            {
                dataLink.PutShort((int)m_ht["WaitForRecord"]);
            }
            else
            {
                m_ht["WaitForRecord"] = dataLink.GetShort();
            }
        }

        public void WaitForEOF(DataLink dataLink, bool forWrite)
        {
            if (forWrite)
            {
                dataLink.PutShort((int)m_ht["WaitForEOF"]);
            }
            else
            {
                m_ht["WaitForEOF"] = dataLink.GetShort();
            }
        }

        public void DocumentName(DataLink dataLink, bool forWrite)
        {
            if (forWrite)
            {
                // Both directions build the DgCharWrap with 32, which keeps the layout the same at
                // both ends; a null DocumentName throws on ToCharArray before anything is written.
                DgCharWrap docName = new DgCharWrap(((string)m_ht["DocumentName"]).ToCharArray(), 32);
                docName.Write(dataLink);
            }
            else
            {
                DgCharWrap docName = new DgCharWrap(32);
                docName.Read(dataLink);
                m_ht["DocumentName"] = new string(docName.Value);
            }
        }

        public void ASNAINTERNAL_PrintSetup(DataLink dataLink, bool forWrite, PrintAttrFlags printSetup)
        {
            if (forWrite)
            {
                // Peers below 67108884 exchange the print flags as one byte and later peers as a
                // 32-bit long; read and write test the version the same way, so the widths match.
                if ((int)dataLink.PeerVersion < 67108884)
                {
                    dataLink.PutByte((int)printSetup);
                }
                else
                {
                    dataLink.PutLong((int)printSetup);
                }
            }
            else
            {
                if ((int)dataLink.PeerVersion < 67108884)
                {
                    printSetup = (PrintAttrFlags)dataLink.GetByte();
                }
                else
                {
                    printSetup = (PrintAttrFlags)dataLink.GetLong();
                }

                // After this step the table holds both Prompt and ProcessMacros as booleans, each
                // false where its bit was clear.
                var bits = new BitVector32((int)printSetup);
                m_ht["ProcessMacros"] = bits[(int)PrintAttrFlags.dgPA_ProcessMacros];
                m_ht["Prompt"] = bits[(int)PrintAttrFlags.dgPA_Prompt];
            }
        }
    }
}
