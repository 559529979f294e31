/*
 * Provides the stream form of a format field's attributes and of two of their parts, headings and
 * a field reference. NetFormatFieldAttr writes its name, then the field type, text, default value,
 * headings and reference, each handled by its own Net class. The overridden generator properties
 * supply factories for those Net classes over the same element, and the private casting properties
 * assume the parts have those types. Read takes the parts in exactly the same order, so Write and
 * Read must always change together.
 */
using System;
using System.Linq;
using System.Xml;
using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.DataLink
{
  /// <summary>
  /// Headings are sent as a one-byte count followed by each heading, trimmed and cut to 32
  /// characters.
  /// </summary>
  class NetHeadingsElement : HeadingsElementConverter, Serializeable
  {
    //*******************
    //* .NET Ctor
    //*******************
    public NetHeadingsElement(XmlNode container) : base (container) {}
   
    //***********************************
    //* Reading and Writing the Headings
    //***********************************

    private string ReadHeading(DataLink dl)
    {
        PersistStrWrap pzs = new PersistStrWrap();
        pzs.Read(dl);
        string s = pzs.Value.Trim();
        // The 32-character cap applies on read as well as write; a 40-character heading keeps its
        // first 32 characters.
        var cnt = Math.Min(32, s.Length);
        return s.Substring(0, cnt);
    }
    private void WriteHeading(string val, DataLink dl)
    {
        string s = val.Trim();
        var cnt = Math.Min(32, s.Length);
        s = s.Substring(0, cnt);
        PersistStrWrap pzs = new PersistStrWrap(s);
        pzs.Write(dl);
    }

    //*******************
    //*  Serializeable
    //*******************

    public void Write(DataLink dl)
    {
        // A null Headings is sent as a count of zero.
        var headingsOrEmpty = Headings ?? new string[0];
        dl.PutByte(headingsOrEmpty.Length); // headings count
        for (int i = 0; i < headingsOrEmpty.Length; i++)
            WriteHeading(headingsOrEmpty[i], dl);
    }
    public void Read(DataLink dl)
    {
        string[] headings = new string[dl.GetByte()];
        for (int i = 0; i < headings.Length; i++)
            headings[i] = ReadHeading(dl);
        // Drops trailing null or empty headings. For example, ["A", "", ""] ends with j at 0 and
        // becomes ["A"], while all-empty headings become an empty array. Empty headings between
        // non-empty ones are kept.
        int j = headings.Length - 1;
        for (; j > -1; j--)
            if (string.IsNullOrEmpty(headings[j]) == false)
                break;
        Headings = headings.Take(j + 1).ToArray();
    }
  }

  /// <summary>
  /// A field reference is sent as a flags byte followed by the field name.
  /// </summary>
  class NetReferenceNode : ReferenceNode, Serializeable
  {
    //*******************
    //* .NET Ctor
    //*******************
    public NetReferenceNode(XmlNode container, bool skipRefInfo) : base(container, skipRefInfo) { }
    //*******************
    //*  Serializable
    //*******************
    public void Write(DataLink dl)
    {
        dl.PutByte((byte)Flags);
        PersistStrWrap pzs = new PersistStrWrap(FieldName);
        pzs.Write(dl);
    }
    public void Read(DataLink dl)
    {
        Flags = (FieldRefFlags)dl.GetByte();
        PersistStrWrap pzs = new PersistStrWrap();
        pzs.Read(dl);
        FieldName = pzs.ToString();
    }
  }
    class NetFormatFieldAttr : FormatFieldAttr, Serializeable
    {
        protected override Func<FormatFieldType> FieldTypeGen { get { return () => new NetFormatFieldType(Element); } }
        protected override Func<FileDefText> TextGen { get { return () => new NetFileDefText(Element, s_txtElemName); } }
        /// <summary>
        /// The default-value node also receives DataType, which it uses to recognise hex literals
        /// on Char fields.
        /// </summary>
        protected override Func<DefaultValueNode> DefaultValueGen { get { return () => new NetDefaultValueNode(Element, DataType); } }
        protected override Func<HeadingsElementConverter> HeadingsGen { get { return () => new NetHeadingsElement(Element); } }
        protected override Func<ReferenceNode> ReferenceGen { get { return () => new NetReferenceNode(Element, SkipRefInfo); } } 
        
        //***********************************
        //* Casting Properties to .Net Types
        //***********************************

        private NetFormatFieldType NetFieldType { get { return (NetFormatFieldType)FieldType; } }
        private NetFileDefText NetText { get { return (NetFileDefText)Text; } }
        private NetDefaultValueNode NetDefault { get { return (NetDefaultValueNode)Default; } }
        private NetHeadingsElement NetHeadings { get { return (NetHeadingsElement)Headings; } }
        private NetReferenceNode NetReference { get { return (NetReferenceNode)Reference; } }

        //*******************
        //*  Ctor
        //*******************

        public NetFormatFieldAttr(XmlNode container, bool skipRefInfo) : base(container, skipRefInfo) { }

        //*******************
        //*  Serializeable
        //*******************
        #region Serializeable

        public void Write(DataLink dl)
        {
            // The name comes first, then the five parts in the order Read expects.
            PersistStrWrap pzs = new PersistStrWrap(Name);
            pzs.Write(dl);

            NetFieldType.Write(dl);    // Serializeable

            NetText.Write(dl);         // Serializeable
            NetDefault.Write(dl);      // Serializeable
            NetHeadings.Write(dl);     // Serializeable
            NetReference.Write(dl);    // Serializeable
        }
        public void Read(DataLink dl)
        {
            PersistStrWrap pzs = new PersistStrWrap();
            pzs.Read(dl);
            Name = pzs.ToString();

            NetFieldType.Read(dl);    // Serializeable
            NetText.Read(dl);         // Serializeable
            NetDefault.Read(dl);      // Serializeable
            NetHeadings.Read(dl);     // Serializeable
            NetReference.Read(dl);    // Serializeable
        }

        #endregion
    }
}
