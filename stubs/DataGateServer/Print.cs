// Stands in for the DataGate server: print files. CreatePrintFile and CreateNetPrintFile keep a
// print file's creation attributes and its definition (formats of print fields: rectangle,
// class, print data, and each format's print properties); GetPrintCreateAttr(2) and
// ResetPrintCreateAttr(2) read and replace the attributes; GetFileAttr and OpenFileDef answer
// for a print file as src/DataLink (NetFileAttr, NetFormatAttr, NetPrintFieldAttr,
// NetFileDefInfo) reads them. Records never reach the server: the client lays them out itself.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace DataGateServer
{
    /// <summary>A print file's attributes and formats, kept beside its catalog entry.</summary>
    sealed class PrintDef
    {
        public byte[] CreateAttr, Raw;
        public readonly List<PrintFormat> Formats = new List<PrintFormat>();
    }

    sealed class PrintFormat
    {
        public string Name;
        public byte[] FormatId;
        /// <summary>Flags given, new page, end page, height, width, skip before, skip after.</summary>
        public int[] Props = new int[7];
        public readonly List<PrintField> Fields = new List<PrintField>();
        public int Length => Fields.Sum(f => f.Length);
    }

    sealed class PrintField
    {
        public string Name, LibName = "";
        /// <summary>The print data's type, 0 when the field has none; Length is its bytes in a record.</summary>
        public byte DataType, Sub, LibType;
        public int Length, Precision, Scale, ZPRep;
        public int Left, Top, Right, Bottom;
        public byte[] ClassId = new byte[0], PropData = new byte[0];
    }

    sealed partial class Session
    {
        static readonly ConditionalWeakTable<FileDef, PrintDef> s_printDefs = new ConditionalWeakTable<FileDef, PrintDef>();

        static PrintDef PrintDefOf(DbFile f) => s_printDefs.TryGetValue(f.Def, out var pd) ? pd : null;

        PrintDef PrintFile(string path) =>
            PrintDefOf(m_db.FindFile(path, m_libl)) ?? throw new DgError(439, "File " + path + " is not a print file.");

        bool Print(int id)
        {
            switch (id)
            {
                case 80:                                                              // CreatePrintFile
                case 183:                                                             // CreateNetPrintFile
                {
                    var dir = (Dir)Find((byte)'D', w.Str());
                    string name = w.Str();
                    var pd = new PrintDef { CreateAttr = ReadPrintCreateAttr(id == 183) };
                    w.Recording = new MemoryStream();
                    try { ReadPrintDef(pd); } finally { pd.Raw = w.Recording.ToArray(); w.Recording = null; }
                    if (dir.Find(name) != null) throw new DgError(Err.DUPOBJ, "Object " + name + " already exists.");
                    var def = new FileDef { FileType = (byte)(id == 183 ? 'N' : 'O') };
                    s_printDefs.Add(def, pd);
                    new DbFile(m_db, name, dir, new byte[0], def);
                    w.Begin(); Reply(id);
                    return true;
                }
                case 84:                                                              // GetPrintCreateAttr
                case 184:                                                             // GetPrintCreateAttr2
                {
                    var pd = PrintFile(w.Str());
                    w.Begin(); w.PutBytes(pd.CreateAttr); Reply(id);
                    return true;
                }
                case 86:                                                              // ResetPrintCreateAttr
                case 185:                                                             // ResetPrintCreateAttr2
                {
                    var pd = PrintFile(w.Str());
                    pd.CreateAttr = ReadPrintCreateAttr(id == 185);
                    w.Begin(); Reply(id);
                    return true;
                }
                default:
                    return false;
            }
        }

        /// <summary>NetPrintCreateAttr with its NetPrintDeviceAttr, kept as sent.</summary>
        byte[] ReadPrintCreateAttr(bool net)
        {
            w.Recording = new MemoryStream();
            try
            {
                w.U8(); w.I16(); w.Str(); w.I32();            // check format levels, wait, document name, flags
                uint given = (uint)w.I32();
                bool Has(uint bit) => (given & bit) != 0;
                void Kind() { if (net) w.I32(); else w.U8(); }
                if (Has(0x80000000)) w.Chars(net ? 512 : 32); // printer name
                if (Has(0x1)) w.U8();                         // orientation
                if (Has(0x2)) Kind();                         // paper size
                if (Has(0x4)) w.I16();                        // length
                if (Has(0x8)) w.I16();                        // width
                if (Has(0x10)) w.I16();                       // scale
                if (Has(0x20)) w.I16();                       // copies
                if (Has(0x40)) Kind();                        // paper source
                if (Has(0x80)) Kind();                        // quality
                if (Has(0x100)) w.U8();                       // color
                if (Has(0x200)) Kind();                       // duplex
                if (Has(0x400)) w.I16();                      // y resolution
                if (Has(0x800)) w.U8();                       // true type option
                if (Has(0x2000)) w.U8();                      // collate
                if (Has(0x1000)) w.Chars(32);                 // form name
                if (Has(0x40000000)) w.I32();                 // left margin
                if (Has(0x20000000)) w.I32();                 // top margin
                return w.Recording.ToArray();
            }
            finally { w.Recording = null; }
        }

        /// <summary>NetFileDefInfo of a print file: its formats, each a list of print fields.</summary>
        void ReadPrintDef(PrintDef pd)
        {
            w.Skip(16);
            var ver = w.Bytes(4);
            int nFormats = w.I16(), nBases = w.I16();
            w.U8(); w.Persist(); w.Persist(); w.Persist();    // file type, reference file, text, uuid
            w.I32(); w.I16(); w.I16(); w.U8();                // code page, max lengths, usage
            if (ver[0] > 1 || (ver[0] == 1 && (ver[1] > 0 || ver[2] >= 3))) w.Persist();
            if (nBases != 0) throw new DgError(Err.BADSRC, "A print file has no base files.");
            for (int n = w.I16(), i = 0; i < n; i++)          // selectors
            {
                w.U8();
                for (int nf = w.U8(), j = 0; j < nf; j++) { w.Persist(); w.Persist(); }
                for (int nd = w.U8(), j = 0; j < nd; j++) w.Persist();
            }
            for (int t = 0; t < 2; t++)                        // user data and run data tables
                for (int n = w.I16(), i = 0; i < n; i++) { w.Persist(); w.Skip((ushort)w.I16()); }
            var names = new List<string>();
            for (int i = 0; i < nFormats; i++) names.Add(w.Persist().ToUpperInvariant());
            foreach (var name in names) pd.Formats.Add(ReadPrintFormat(name));
            w.I32();                                           // object id
            if (pd.Formats.Count == 0) throw new DgError(Err.BADSRC, "The definition has no format.");
        }

        PrintFormat ReadPrintFormat(string name)
        {
            var f = new PrintFormat { Name = name };
            w.Skip(20);
            int nFields = w.I16(), nKeys = w.I16();
            w.I16(); w.I16(); w.I16();
            f.FormatId = w.Bytes(20);
            w.Persist();
            if (w.U8() != 0) { w.I32(); w.U8(); w.U8(); }
            for (int i = 0; i < 7; i++) f.Props[i] = w.I32();
            for (int i = 0; i < nFields; i++)
            {
                w.Skip(20);
                var fld = new PrintField { Name = w.Persist().ToUpperInvariant() };
                if (w.U8() != 11) throw new DgError(Err.BADSRC, "Field " + fld.Name + " of a print file is not a print field.");
                fld.Left = w.I32(); fld.Top = w.I32(); fld.Right = w.I32(); fld.Bottom = w.I32();
                ReadClassInfo(fld);
                if (w.U8() != 0)                                // print data
                {
                    w.Persist();
                    ReadDataType(fld);
                    ReadFieldTail();
                }
                ReadFieldTail();
                w.I16(); w.U8();                                // offset, usage
                if (w.U8() != 0) throw new DgError(Err.BADSRC, "A print field is not derived.");
                f.Fields.Add(fld);
            }
            if (nKeys != 0) throw new DgError(Err.BADSRC, "A print file has no keys.");
            if (w.I16() != 0) throw new DgError(Err.BADSRC, "A print file selects no records.");
            return f;
        }

        /// <summary>NetClassInfoDef: class, library type, library name and property data.</summary>
        void ReadClassInfo(PrintField fld)
        {
            fld.ClassId = w.Bytes(w.I32());
            fld.LibType = w.U8();
            if (fld.LibType == 1 || fld.LibType == 5) fld.LibName = w.Persist();
            else fld.LibName = Encoding.UTF8.GetString(w.Bytes(w.I32()));
            fld.PropData = w.Bytes(w.I32());
        }

        /// <summary>The print data's field type, as NetFormatFieldTypeChild writes it.</summary>
        void ReadDataType(PrintField fld)
        {
            byte t = fld.DataType = w.U8();
            switch (t)
            {
                case 1: case 10: case 12: fld.Length = w.I16(); break;
                case 16: fld.Length = 2 * w.I16(); break;
                case 15: w.I16(); fld.Length = 1; break;
                case 17: fld.Length = 1; break;
                case 7: case 8: fld.Sub = w.U8(); fld.Length = t == 8 ? 8 : fld.Sub == 9 ? 6 : fld.Sub >= 6 && fld.Sub <= 8 ? 8 : 10; break;
                case 9: w.U8(); fld.Length = 26; break;
                case 5: case 6: w.U8(); fld.Length = t == 6 ? 4 : 8; break;
                case 2: case 3: case 4:
                    fld.Precision = w.U8(); fld.Scale = w.U8(); fld.Precision += fld.Scale;
                    if (t == 4) { w.U8(); fld.Length = fld.Precision < 5 ? 2 : fld.Precision < 10 ? 4 : 8; }
                    else { fld.ZPRep = w.I32(); fld.Length = t == 2 ? fld.Precision / 2 + 1 : fld.Precision; }
                    break;
                default: throw new DgError(Err.BADSRC, "Print field " + fld.Name + " has data of type " + t + ".");
            }
            if (t == 12) fld.Sub = w.U8();
        }

        /// <summary>Text, default value, headings and reference of a field.</summary>
        void ReadFieldTail()
        {
            w.Persist();
            w.Chars(w.I16());
            for (int n = w.U8(), i = 0; i < n; i++) w.Persist();
            w.U8(); w.Persist();
        }

        /// <summary>OpenFileDef of a print file: the definition as it was created.</summary>
        bool WritePrintDef(DbFile f)
        {
            var pd = PrintDefOf(f);
            if (pd != null) w.PutBytes(pd.Raw);
            return pd != null;
        }

        /// <summary>GetFileAttr of a print file: NetFileAttr with print properties and print fields.</summary>
        bool WritePrintAttr(DbFile f)
        {
            var pd = PrintDefOf(f);
            if (pd == null) return false;
            w.PutU8(f.SubType);
            w.PutI16(pd.Formats.Max(x => x.Length)); w.PutI16(0);
            w.PutI16(pd.Formats.Count);
            if (f.SubType == 'N') w.PutI16(0);                // no user data
            foreach (var x in pd.Formats) w.PutFixed(x.Name, 32);
            foreach (var x in pd.Formats) foreach (int p in x.Props) w.PutI32(p);
            foreach (var x in pd.Formats)
            {
                w.PutI16(x.Length); w.PutI16(0);
                w.PutI16(x.Fields.Count); w.PutI16(x.Fields.Count); w.PutI16(0);
                w.PutBytes(x.FormatId);
                int offset = 0;
                foreach (var fld in x.Fields)
                {
                    w.PutU8(11); w.PutI16(fld.Length); w.PutI16(offset); w.PutU8(0);
                    w.PutFixed(fld.Name, 32);
                    offset += fld.Length;
                }
                foreach (var fld in x.Fields) PutPrintField(fld);
            }
            w.PutI16(0);                                       // common key length
            return true;
        }

        /// <summary>NetPrintFieldAttr: the data type, rectangle, property data, class and library.</summary>
        void PutPrintField(PrintField fld)
        {
            byte t = fld.DataType;
            w.PutI16(t == 0 ? 0 : 1);
            if (t != 0)
            {
                w.PutU8(t);
                switch (t)
                {
                    case 2: case 3: case 4: w.PutU8(fld.Precision); w.PutU8(fld.Scale); break;
                    case 1: case 12: case 10: case 5: case 6: w.PutI16(fld.Length); break;
                }
                switch (t)
                {
                    case 12: case 7: case 8: w.PutU8(fld.Sub); break;
                    case 4: case 5: case 6: w.PutU8(0); break;
                    case 2: case 3: w.PutI32(fld.ZPRep); break;
                }
            }
            w.PutI32(fld.Left); w.PutI32(fld.Top); w.PutI32(fld.Right); w.PutI32(fld.Bottom);
            w.PutI32(fld.PropData.Length); w.PutBytes(fld.PropData);
            w.PutI32(fld.ClassId.Length); w.PutBytes(fld.ClassId);
            w.PutU8(fld.LibType);
            if (fld.LibType <= 6) { w.PutI32(fld.LibName.Length); w.PutChars(fld.LibName); }
            else { var b = Encoding.UTF8.GetBytes(fld.LibName); w.PutI32(b.Length); w.PutBytes(b); }
        }
    }
}
