/*
 * Moves file attributes, file-creation settings and the parts of a file definition across a
 * DataLink as a binary stream. Each class pairs a Read with a Write. The stream carries no field
 * tags, so a Write and the Read that consumes its output have to agree on order, width and count.
 * Many classes extend XML-backed base types, so Read assigns properties that those bases keep, and
 * collection readers build fresh items through factory delegates called with a null element. Some
 * steps depend on dl.PeerVersion, and some item counts come from the constructor instead of the
 * stream.
 */
namespace CYRIVO.DataGate.DataLink {
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.Collections.Specialized;
  using System.Linq;
  using System.Text;
  using System.Xml;
  using CYRIVO.DataGate.Common;

  /// <summary>
  /// Fills or sends the FileAttr it was given; Read writes into that same object, so the caller
  /// sees the results in its own instance.
  /// </summary>
  internal class NetFileAttr : Serializeable {
    private readonly FileAttr m_attr;

    public NetFileAttr (FileAttr attr) {
      m_attr = attr;
    }

    /// <summary>
    /// Stream order: type byte, record and key data lengths, format count, NetPrint user data
    /// (NetPrint only), format names, print properties (print types only), format attributes, then
    /// the common key length.
    /// </summary>
    public void Read (DataLink dl) {
      m_attr.FileType = (AdgSubTypes)dl.GetByte();
      m_attr.MaxRecordDataLength = dl.GetShort();
      m_attr.MaxKeyDataLength = dl.GetShort();

      // Retrieve the number of format layouts that constitute this file
      int cAttrs = dl.GetShort();

      // Retrieve the NetPrint User Data if present
      if (m_attr.FileType == AdgSubTypes.NetPrint) {
        // retrieve the number of UserData entries
        int cUserData = dl.GetShort();

        // there could be none (0), in which case, leave PrintUserData as NULL
        if (cUserData > 0) {

          // we do have some, so create a PrintUserData Hashtable and read each key (name) and value (data)
          m_attr.PrintUserData = new Hashtable(cUserData, StringComparer.OrdinalIgnoreCase);

          // Each entry is a NameBufWrap name, then a short byte count and that many bytes of
          // UTF-16 text. Keys compare ignoring case, so Hashtable.Add throws ArgumentException on
          // a second name differing only in case.
          for (int i = 0; i < cUserData; i++) {
            // read the user data name
            NameBufWrap name = new NameBufWrap();
            name.Read(dl);

            // read the user data value
            byte[] valbuf = new byte[dl.GetShort()];
            dl.GetBytes(valbuf, 0, valbuf.Length);

            // convert the the user data from bytes to a string
            UnicodeEncoding ue = new UnicodeEncoding(false, true);
            // The first argument false selects little-endian order; the second only affects the
            // preamble GetPreamble returns, not how GetString decodes these bytes.
            string value = ue.GetString(valbuf);

            // add it to the Print User Data collection
            string key = name.ToString();
            m_attr.PrintUserData.Add(key, value);
          }
        }
      }

      // read all of the format layout names
      m_attr.FormatAttrs = new FormatAttr[cAttrs];
      // One NameBufWrap is reused for every name, and each FormatAttr gets its own string built
      // from p.Value.
      NameBufWrap p = new NameBufWrap();

      for (int i = 0; i < cAttrs; i++) {
        m_attr.FormatAttrs[i] = new FormatAttr();
        p.Read(dl);
        m_attr.FormatAttrs[i].Name = new String(p.Value);
      }

      // read all the accompanying format layout properties
      if (m_attr.FileType == AdgSubTypes.OlePrint || m_attr.FileType == AdgSubTypes.NetPrint) {
        // Seven GetLong values per format, in the order of the initializer: presence mask,
        // new-page flag, end-page flag, height, width, skip-before, skip-after. The initializer
        // runs in textual order, so reordering these lines would change what is read. Nonzero
        // flags become true. For other file types FormatProps is not touched here.
        m_attr.FormatProps = new FormatProp[cAttrs];

        for (int i = 0; i < cAttrs; i++) {
          m_attr.FormatProps[i] =
            new FormatProp {
              PropsGiven = new BitVector32(dl.GetLong()),
              NewPageStart = dl.GetLong() != 0,
              EndPage = dl.GetLong() != 0,
              Height = dl.GetLong(),
              Width = dl.GetLong(),
              SkipToBefore = dl.GetLong(),
              SkipToAfter = dl.GetLong()
            };
        }
      }

      // read all format layout attributes
      for (int i = 0; i < cAttrs; i++) {
        FormatAttr attr = m_attr.FormatAttrs[i];
        // Materialize fills attr from the stream, after which its Record and Key field lists are
        // available.
        NetFormatAttr.Materialize(dl, attr);

        FieldRefs rec = attr.Record;
        FieldRefs key = attr.Key;

        // calculate and record the maximum for several key factors
        m_attr.MaxFieldCount = Math.Max(m_attr.MaxFieldCount, rec.Fields.Length);
        m_attr.MaxRecStatusFieldCount = Math.Max(m_attr.MaxRecStatusFieldCount, rec.StatusFields.Length);
        m_attr.MaxRecVarlenFieldCount = Math.Max(m_attr.MaxRecVarlenFieldCount, rec.VarlenFields.Length);
        m_attr.MaxKeyStatusFieldCount = Math.Max(m_attr.MaxKeyStatusFieldCount, key.StatusFields.Length);
        m_attr.MaxKeyVarlenFieldCount = Math.Max(m_attr.MaxKeyVarlenFieldCount, key.VarlenFields.Length);
        m_attr.MaxFullRecordLength = Math.Max(m_attr.MaxFullRecordLength, attr.FullRecordLength);
        m_attr.MaxFullKeyLength = Math.Max(m_attr.MaxFullKeyLength, attr.FullKeyLength);
      }

      // Get short key length
      if (dl.PeerVersion > ProtoLevel.TheOld) {
        // Peers newer than TheOld send the common key length explicitly.
        m_attr.CommonKeyLength = dl.GetShort();
      } else {
        // For older peers it is the smallest KeyLength of all formats, e.g. 12 and 8 give 8; with
        // zero formats it stays Int32.MaxValue.
        m_attr.CommonKeyLength = Int32.MaxValue; 
        for (int i = 0; i < cAttrs; i++) {
          FormatAttr attr = m_attr.FormatAttrs[i];
          m_attr.CommonKeyLength = Math.Min(m_attr.CommonKeyLength, attr.KeyLength);
        }
      }
    }

    /// <summary>
    /// Sends the type, the two data lengths and the format count, then the sections in the same
    /// order Read consumes them; FormatAttrs must be non-null.
    /// </summary>
    public void Write (DataLink dl) {
      dl.PutByte ((byte)m_attr.FileType);
      dl.PutShort (m_attr.MaxRecordDataLength);
      dl.PutShort (m_attr.MaxKeyDataLength);

      int cFormats = m_attr.FormatAttrs.Length;
      dl.PutShort (cFormats);

      // Transmit all of the record format names
      for (int i = 0; i < cFormats; i++) {
        NameBufWrap formatName = new NameBufWrap (m_attr.FormatAttrs[i].Name);
        formatName.Write (dl);
      }

      // Transmit all of the record propery values
      if (m_attr.FileType == AdgSubTypes.OlePrint || m_attr.FileType == AdgSubTypes.NetPrint) {
        for (int i = 0; i < cFormats; i++) {
          FormatProp prop = m_attr.FormatProps[i];
          dl.PutLong (prop.PropsGiven.Data);
          dl.PutLong (prop.NewPageStart ? 1 : 0);
          dl.PutLong (prop.EndPage ? 1 : 0);
          dl.PutLong (prop.Height);
          dl.PutLong (prop.Width);
          dl.PutLong (prop.SkipToBefore);
          dl.PutLong (prop.SkipToAfter);
        }
      }

      // Transmit all of the record formats
      for (int i = 0; i < cFormats; i++) {
        FormatAttr attr = m_attr.FormatAttrs[i];
        NetFormatAttr.Externalize(dl, attr);
      }

      // Transmit short key length
      if (dl.PeerVersion > ProtoLevel.TheOld) {
        dl.PutShort (m_attr.CommonKeyLength);
      }
    }
  }

  /// <summary>
  /// Creation settings backed by an XML document, sent as a fixed layout: MaxMembers, four flag
  /// bytes, two zero bytes, share type byte, three short wait times and the deleted-ratio byte.
  /// </summary>
  internal class NetFileCreateAttr : XmlFileCreateAttr, Serializeable {
    public NetFileCreateAttr (XmlDocument doc) : base (doc) {
    }


    /// <summary>
    /// Hands s_defaults to the base class, keyed by the names it uses for each setting.
    /// </summary>
    protected override IDictionary<string, object> Defaults {
      get {
        return s_defaults;
      }
    }

    public void Write (DataLink dl) {
      dl.PutLong (MaxMembers);
      dl.PutByte ((byte)(ReuseDeletedRecords ? 1 : 0));
      dl.PutByte ((byte)(AllowRecordUpdates ? 1 : 0));
      dl.PutByte ((byte)(AllowRecordDeletes ? 1 : 0));
      dl.PutByte ((byte)(CheckFormatLevels ? 1 : 0));
      // Two zero bytes occupy the positions Read skips.
      dl.PutByte ((byte)0);
      dl.PutByte ((byte)0);

      dl.PutByte ((byte)ShareType);
      dl.PutShort (WaitForFile);
      dl.PutShort (WaitForRecord);
      dl.PutShort (WaitForEof);
      dl.PutByte (DeletedRatioAllowed);
    }

    public void Read (DataLink dl) {
      MaxMembers = dl.GetLong();
      ReuseDeletedRecords = dl.GetByte() != 0;
      AllowRecordUpdates = dl.GetByte() != 0;
      AllowRecordDeletes = dl.GetByte() != 0;
      CheckFormatLevels = dl.GetByte() != 0;

      dl.GetByte();
      dl.GetByte();

      // Share type, wait times and ratio go through FileCreateAttrElement helpers before being
      // stored.
      ShareType = FileCreateAttrElement.GetShareType (FileCreateAttrElement.GetShareType (dl.GetByte()));
      WaitForFile = FileCreateAttrElement.NormalizeWaitTime (dl.GetShort());
      WaitForRecord = FileCreateAttrElement.NormalizeWaitTime (dl.GetShort());
      WaitForEof = FileCreateAttrElement.NormalizeWaitTime (dl.GetShort());
      DeletedRatioAllowed = FileCreateAttrElement.NormalizeDeletedRatio (dl.GetByte());

      // CreateDoc runs only after every property has been assigned from the stream.
      CreateDoc();
    }

    /// <summary>
    /// Shared defaults: no member limit, deleted records not reused, updates, deletes and
    /// format-level checks on, share type shareUpdate, 60 for each wait, deleted ratio 0.
    /// </summary>
    private static readonly IDictionary<string, object> s_defaults =
      new Dictionary<string, object> {
        { "maxMembers", 0 },
        { "reuseDeleted", false },
        { "allowRecordUpdate", true },
        { "allowRecordDelete", true },
        { "checkFormatLevels", true },
        { "shareType", "shareUpdate" },
        { "waitForFile", 60 },
        { "waitForRecord", 60 },
        { "waitForEOF", 60 },
        { "deletedRatioAllowed", 0 }
      };
  }

  /// <summary>
  /// Wraps a NetFileDefInfo, which does the actual stream work for the definition.
  /// </summary>
  internal class NetFileDef : XmlFileDef, Serializeable {
    public NetFileDef (XmlDocument document) : base (new NetFileDefInfo (document)) {
      // empty
    }

    private NetFileDefInfo NetFDI {
      get {
        // The constructor passes a NetFileDefInfo, so this cast yields that object; any other
        // FileDefInfo would give null.
        return FileDefInfo as NetFileDefInfo;
      }
    }

    public void Write (DataLink dl) {
      NetFDI.Write (dl);
    }

    public void Read (DataLink dl) {
      // Read discards the whole existing document and starts a new one with a 1.0 declaration
      // (empty encoding and standalone) before NetFDI fills it, so reading into a reused object
      // leaves nothing from before.
      XDoc.RemoveAll();
      XmlDeclaration declDoc = XDoc.CreateXmlDeclaration ("1.0", String.Empty, String.Empty);
      XDoc.AppendChild (declDoc);
      NetFDI.Read (dl);
    }
  }

  /// <summary>
  /// A fixed 16-byte header: Read skips it unread, Write sends zeros.
  /// </summary>
  internal class FileDefHeader : Serializeable {
    private const int HdrSizeInBytes = 16;

    public FileDefHeader() {
      // empty
    }

    public void Read (DataLink dl) {
      dl.GetDontCareBytes (HdrSizeInBytes);
    }

    public void Write (DataLink dl) {
      byte[] hdr = new byte[HdrSizeInBytes];
      dl.PutBytes (hdr, 0, hdr.Length);
    }
  }

  /// <summary>
  /// Sends a Version as four single bytes: major, minor, build, revision.
  /// </summary>
  internal class NetFileDefVersion : FileDefVersion, Serializeable {
    public NetFileDefVersion (XmlNode node, Version ver) : base (node, ver) {
      // empty
    }

    /// <summary>
    /// Version() has Major and Minor 0 and Build and Revision -1.
    /// </summary>
    public NetFileDefVersion (XmlNode node) : this (node, new Version()) {
      // empty
    }

    public void Write (DataLink dataLink) {
      dataLink.PutByte (Version.Major);
      dataLink.PutByte (Version.Minor);
      dataLink.PutByte (Version.Build);
      dataLink.PutByte (Version.Revision);
    }

    public void Read (DataLink dataLink) {
      int major = dataLink.GetByte();
      int minor = dataLink.GetByte();
      int build = dataLink.GetByte();
      int rev = dataLink.GetByte();
      Version = new Version (major, minor, build, rev);
    }
  }

  /// <summary>
  /// A format ID sent as raw bytes. Read takes exactly Constants.FormatIDLength bytes, while Write
  /// sends all of AsBytes, so the two lengths have to match.
  /// </summary>
  internal class NetFileDefFormatID : FileDefFormatID, Serializeable {
    public NetFileDefFormatID() {
      // empty
    }

    public NetFileDefFormatID (string val) : base (val) {
      // empty
    }

    public void Write (DataLink dl) {
      byte[] buf = AsBytes;
      dl.PutBytes (buf, 0, buf.Length);
    }

    public void Read (DataLink dl) {
      byte[] buf = new byte[Constants.FormatIDLength];
      dl.GetBytes (buf, 0, buf.Length);
      AsBytes = buf;
    }
  }

  /// <summary>
  /// Forwards Read and Write to the NetFormatDef it holds.
  /// </summary>
  internal class NetBaseFormat : Serializeable {
    private readonly NetFormatDef m_format;

    public NetBaseFormat (NetFormatDef format) {
      m_format = format;
    }

    public void Write (DataLink dl) {
      m_format.Write (dl);
    }

    public void Read (DataLink dl) {
      m_format.Read (dl);
    }
  }

  internal class NetBaseFile : BaseFile, Serializeable {
    public NetBaseFile (XmlNode container, XmlElement element) : base (container, element) {
      // empty
    }

    /// <summary>
    /// Each access builds a new adapter over the current Format, taken with an as cast.
    /// </summary>
    public NetBaseFormat FormatSerializer {
      get {
        return new NetBaseFormat (Format as NetFormatDef);
      }
    }

    protected override Func<FileDefFormatID> FormatIDGen {
      get {
        return () => new NetFileDefFormatID();
      }
    }

    protected override Func<FormatDef> FormatGen {
      get {
        // Base formats are created under the name *basefmt.
        return () => new NetFormatDef (Element, null, "*basefmt", false);
      }
    }

    /// <summary>
    /// A direct cast, so a FormatID of another type throws InvalidCastException.
    /// </summary>
    private NetFileDefFormatID NetFormatID {
      get {
        return (NetFileDefFormatID)FormatID;
      }
    }

    /// <summary>
    /// Object ID first, then the format ID; Read uses the same order.
    /// </summary>
    public void Write (DataLink dl) {
      dl.PutLong (ObjectID);
      NetFormatID.Write (dl);
    }

    public void Read (DataLink dl) {
      ObjectID = dl.GetLong();
      NetFormatID.Read (dl);
    }
  }

  /// <summary>
  /// Serializes base files in two separate sections, paths and formats, so each can sit at its own
  /// point in the stream. On read, the path section must come first, because it builds the Bases
  /// list that the format section iterates. The number of bases to read comes from the constructor,
  /// not the stream.
  /// </summary>
  internal class NetBaseFileCollection : BaseFileCollection {
    private readonly int m_cBasesToRead;
    private BaseFilePathSerializer m_pathSerializer;
    private BaseFileFormatSerializer m_formatSerializer;

    public NetBaseFileCollection (XmlNode container, int cBases) : base (container) {
      m_cBasesToRead = cBases;
      m_pathSerializer = null;
      m_formatSerializer = null;
    }

    protected override Func<XmlElement, BaseFile> BaseFileGen {
      get {
        return x => new NetBaseFile (Element, x);
      }
    }

    public Serializeable PathSerializer {
      get {
        // Created on first use and cached, so repeated access returns the same serializer.
        if (m_pathSerializer == null) {
          m_pathSerializer = new BaseFilePathSerializer (this);
        }
        return m_pathSerializer;
      }
    }

    public Serializeable FormatSerializer {
      get {
        if (m_formatSerializer == null) {
          m_formatSerializer = new BaseFileFormatSerializer (this);
        }
        return m_formatSerializer;
      }
    }

    private class BaseFilePathSerializer : Serializeable {
      private readonly NetBaseFileCollection m_parent;

      public BaseFilePathSerializer (NetBaseFileCollection coll) {
        m_parent = coll;
      }

      public void Read (DataLink dl) {
        // The count is fixed at construction; the new list replaces Bases.
        int cBases = m_parent.m_cBasesToRead;
        var list = new List<BaseFile>(cBases);

        for (int i = 0; i < cBases; i++) {
          // Each base file is created with a null element and then filled from the stream.
          var newBase = m_parent.BaseFileGen (null) as NetBaseFile;
          newBase.Read (dl);
          list.Add (newBase);
        }
        m_parent.Bases = list;
      }

      public void Write (DataLink dl) {
        // No count is written; the reader must already know how many bases follow.
        foreach (NetBaseFile bf in m_parent.Bases.Cast<NetBaseFile>()) {
          bf.Write (dl);
        }
      }
    }

    private class BaseFileFormatSerializer : Serializeable {
      private readonly NetBaseFileCollection m_parent;

      public BaseFileFormatSerializer (NetBaseFileCollection coll) {
        m_parent = coll;
      }

      public void Read (DataLink dl) {
        // Reads one format per base already in Bases, in list order.
        foreach (NetBaseFile bf in m_parent.Bases.Cast<NetBaseFile>()) {
          bf.FormatSerializer.Read (dl);
        }
      }

      public void Write (DataLink dl) {
        foreach (NetBaseFile bf in m_parent.Bases.Cast<NetBaseFile>()) {
          bf.FormatSerializer.Write (dl);
        }
      }
    }
  }

  /// <summary>
  /// A selector field is two PersistStrWrap strings: name, then Secondary.
  /// </summary>
  internal class NetSelectorField : SelectorField, Serializeable {
    public NetSelectorField (XmlNode container, XmlElement element) : base (container, element) {
      // empty
    }

    public void Write (DataLink dl) {
      // field name
      PersistStrWrap pName = new PersistStrWrap (Name);
      pName.Write (dl);

      // secondary
      PersistStrWrap pEI = new PersistStrWrap (Secondary);
      pEI.Write (dl);
    }

    public void Read (DataLink dl) {
      // field name
      PersistStrWrap name = new PersistStrWrap();
      // The same wrapper is reused for the second read, after Name has taken its value.
      name.Read (dl);
      Name = name.Value;

      // secondary
      name.Read (dl);
      Secondary = name.Value;
    }
  }

  internal class NetDuplicateField : DuplicateField, Serializeable {
    public NetDuplicateField (XmlNode container, XmlElement element) : base (container, element) {
      // empty
    }

    public void Write (DataLink dl) {
      PersistStrWrap pName = new PersistStrWrap (Name);
      pName.Write (dl);
    }

    public void Read (DataLink dl) {
      PersistStrWrap name = new PersistStrWrap();
      name.Read (dl);
      Name = name.Value;
    }
  }

  /// <summary>
  /// Stream layout: base file index byte, field count byte, fields, duplicate count byte, duplicate
  /// fields.
  /// </summary>
  internal class NetSelectorFile : SelectorFile, Serializeable {
    public NetSelectorFile (XmlNode container, XmlElement element) : base (container, element) {
      // empty
    }

    protected override Func<XmlElement, SelectorField> FieldGen {
      get {
        return x => new NetSelectorField (Element, x);
      }
    }

    protected override Func<XmlElement, DuplicateField> DupGen {
      get {
        return x => new NetDuplicateField (Element, x);
      }
    }

    public void Write (DataLink dl) {
      // Base file index
      dl.PutByte (FileIndex);

      // Selector and Duplicate fields
      dl.PutByte (Fields.Count);
      foreach (NetSelectorField f in Fields.Cast<NetSelectorField>()) {
        f.Write (dl);
      }

      // Duplicate Detection Fields
      dl.PutByte (Dups.Count);
      foreach (NetDuplicateField dp in Dups.Cast<NetDuplicateField>()) {
        dp.Write (dl);
      }
    }

    public void Read (DataLink dl) {
      // base file index
      FileIndex = dl.GetByte();

      // Fields
      int count = dl.GetByte();
      // The new lists replace Fields and Dups rather than adding to them.
      var list = new List<SelectorField>(count);
      for (int i = 0; i < count; i++) {
        NetSelectorField selFld = FieldGen (null) as NetSelectorField;
        selFld.Read (dl);
        list.Add (selFld);
      }
      Fields = list;

      // Duplicates
      count = dl.GetByte();
      var dupList = new List<DuplicateField>(count);
      for (int i = 0; i < count; i++) {
        NetDuplicateField dupFld = DupGen (null) as NetDuplicateField;
        dupFld.Read (dl);
        dupList.Add (dupFld);
      }
      Dups = dupList;
    }
  }

  internal class NetSelectorCollection : SelectorCollection, Serializeable {
    private readonly int m_cToRead;

    public NetSelectorCollection (XmlNode container, int cBaseFiles) : base (container) {
      // Selectors are kept for one fewer than the number of base files.
      m_cToRead = cBaseFiles - 1;
    }

    protected override Func<XmlElement, SelectorFile> SelectorGen {
      get {
        return x => new NetSelectorFile (Element, x);
      }
    }

    public void Write (DataLink dl) {
      dl.PutShort (Selectors.Count);

      foreach (NetSelectorFile sf in Selectors.Cast<NetSelectorFile>()) {
        sf.Write (dl);
      }
    }

    public void Read (DataLink dl) {
      // Every entry the stream announces is read so the stream stays aligned, but only the first
      // m_cToRead are kept. Example: 3 base files and 4 entries read all 4 and keep 2; with 0 or 1
      // base files none are kept.
      int cSelectors = dl.GetShort();
      Selectors = new List<SelectorFile>(cSelectors);
      for (int i = 0; i < cSelectors; i++) {
        NetSelectorFile selectorFile = SelectorGen (null) as NetSelectorFile;
        selectorFile.Read (dl);
        if (i < m_cToRead) {
          Selectors.Add (selectorFile);
        }
      }
    }
  }

  /// <summary>
  /// A named user data entry: PersistStrWrap name, short byte count, then UTF-16 little-endian
  /// text.
  /// </summary>
  internal class NetFileDefUserData : FileDefUserData, Serializeable {
    public NetFileDefUserData (XmlNode container, XmlElement element) : base (container, element) {
      // empty
    }

    public void Read (DataLink dl) {
      var userDataName = new PersistStrWrap();
      userDataName.Read (dl);
      Name = userDataName.ToString();
      byte[] buf = new byte[dl.GetShort()];
      dl.GetBytes (buf, 0, buf.Length);
      UnicodeEncoding ue = new UnicodeEncoding (false, true);
      Data = ue.GetString (buf);
    }

    public void Write (DataLink dl) {
      PersistStrWrap userDataName = new PersistStrWrap (Name);
      userDataName.Write (dl);

      UnicodeEncoding ue = new UnicodeEncoding (false, true);
      byte[] buf = ue.GetBytes (Data);

      // The byte count is capped at UInt16.MaxValue, e.g. 70000 bytes of text sends only the first
      // 65535.
      int shortCount = Math.Min (buf.Length, UInt16.MaxValue);
      dl.PutShort (shortCount);
      dl.PutBytes (buf, 0, shortCount);
    }
  }

  /// <summary>
  /// Delegates to NetFileDefUserDataHelper, giving it the factory for reading and the records for
  /// writing.
  /// </summary>
  internal class NetFileDefUserDefTable : FileDefUserDefTable, Serializeable {
    public NetFileDefUserDefTable (XmlNode container) : base (container) {
      // empty
    }

    protected override Func<XmlElement, FileDefUserData> RecordGen {
      get {
        return x => new NetFileDefUserData (Element, x);
      }
    }

    public void Read (DataLink dl) {
      NetFileDefUserDataHelper helper = new NetFileDefUserDataHelper (null, RecordGen);
      helper.Read (dl);
      Records = helper.Records;
    }

    public void Write (DataLink dl) {
      NetFileDefUserDataHelper helper = new NetFileDefUserDataHelper (Records, null);
      helper.Write (dl);
    }
  }

  /// <summary>
  /// Same stream layout as NetFileDefUserDefTable, stored in the run table instead.
  /// </summary>
  internal class NetFileDefUserRunTable : FileDefUserRunTable, Serializeable {
    public NetFileDefUserRunTable (XmlNode container) : base (container) {
      // empty
    }

    protected override Func<XmlElement, FileDefUserData> RecordGen {
      get {
        return x => new NetFileDefUserData (Element, x);
      }
    }

    public void Read (DataLink dl) {
      NetFileDefUserDataHelper helper = new NetFileDefUserDataHelper (null, RecordGen);
      helper.Read (dl);
      Records = helper.Records;
    }

    public void Write (DataLink dl) {
      NetFileDefUserDataHelper helper = new NetFileDefUserDataHelper (Records, null);
      helper.Write (dl);
    }
  }

  /// <summary>
  /// Count-prefixed list of user data records. Callers pass records when writing and a factory when
  /// reading; Read needs a non-null factory.
  /// </summary>
  internal class NetFileDefUserDataHelper : Serializeable {
    private readonly Func<XmlElement, FileDefUserData> m_recordGen;

    public NetFileDefUserDataHelper (List<FileDefUserData> records, Func<XmlElement, FileDefUserData> recordGen) {
      m_recordGen = recordGen;
      Records = records ?? new List<FileDefUserData>();
    }

    public List<FileDefUserData> Records { get; private set; }

    public void Read (DataLink dl) {
      int count = dl.GetShort();
      // Read appends to Records after reserving room for the announced count.
      Records.Capacity = count;

      for (int i = 0; i < count; i++) {
        NetFileDefUserData record = m_recordGen (null) as NetFileDefUserData;
        record.Read (dl);
        Records.Add (record);
      }
    }

    public void Write (DataLink dl) {
      dl.PutShort (Records.Count);
      foreach (NetFileDefUserData rec in Records.Cast<NetFileDefUserData>()) {
        rec.Write (dl);
      }
    }
  }


  /// <summary>
  /// Text sent as one PersistStrWrap string.
  /// </summary>
  internal class NetFileDefText : FileDefText, Serializeable {
    public NetFileDefText (XmlNode container, ISchemaElementName name) : base (container, name) {
      // empty
    }

    public void Write (DataLink dl) {
      PersistStrWrap val = new PersistStrWrap (Text);
      val.Write (dl);
    }

    public void Read (DataLink dl) {
      PersistStrWrap val = new PersistStrWrap();
      val.Read (dl);
      // Leading and trailing whitespace is removed on read.
      Text = val.Value.Trim();
    }
  }

  /// <summary>
  /// Print properties sent as a presence mask followed by six GetLong values in the same order as
  /// the FormatProp fields in NetFileAttr.
  /// </summary>
  internal class NetPrintProps : PrintProps, Serializeable {
    public NetPrintProps (XmlNode container) : base (container) {
      // empty
    }

    public void Write (DataLink dl) {
      BitVector32 flags = new BitVector32 (0);
      // Each present key's numeric value is used as a BitVector32 mask and set in flags.
      foreach (PropsBits bit in Props.Keys.Cast<PropsBits>()) {
        flags[(int)bit] = true;
      }
      dl.PutLong (flags.Data);

      object tmp;
      // A flag is sent as 1 only when its value is stored as a bool true; otherwise 0.
      dl.PutLong (Props.TryGetValue (PropsBits.startPage, out tmp) && tmp is bool && (bool)tmp ? 1 : 0);
      dl.PutLong (Props.TryGetValue (PropsBits.endPage, out tmp) && tmp is bool && (bool)tmp ? 1 : 0);

      int iVal;
      // Numeric properties are sent only when stored as strings that parse as Int32; anything else
      // sends 0.
      dl.PutLong (Props.TryGetValue (PropsBits.height, out tmp) && tmp is string && Int32.TryParse ((string)tmp, out iVal) ? iVal : 0);
      dl.PutLong (Props.TryGetValue (PropsBits.width, out tmp) && tmp is string && Int32.TryParse ((string)tmp, out iVal) ? iVal : 0);
      dl.PutLong (Props.TryGetValue (PropsBits.skipToBefore, out tmp) && tmp is string && Int32.TryParse ((string)tmp, out iVal) ? iVal : 0);
      dl.PutLong (Props.TryGetValue (PropsBits.skipToAfter, out tmp) && tmp is string && Int32.TryParse ((string)tmp, out iVal) ? iVal : 0);
    }

    public void Read (DataLink dl) {
      BitVector32 flags = new BitVector32 (dl.GetLong());
      // The dictionary initializer runs in textual order, so the six values are read in stream
      // order; numbers are stored as returned by GetLong and flags as XsdTrue or XsdFalse.
      var tmpProps = new Dictionary<PropsBits, object> {
        { PropsBits.startPage, dl.GetLong() != 0 ? XsdTrue : XsdFalse },
        { PropsBits.endPage, dl.GetLong() != 0 ? XsdTrue : XsdFalse },
        { PropsBits.height, dl.GetLong() },
        { PropsBits.width, dl.GetLong() },
        { PropsBits.skipToBefore, dl.GetLong() },
        { PropsBits.skipToAfter, dl.GetLong() }
      };

      // A zero mask means no properties; otherwise any key whose mask is not fully set in flags is
      // dropped.
      if (flags.Data == 0) {
        Props = new Dictionary<PropsBits, object>();
      } else {
        foreach (PropsBits bit in tmpProps.Keys.ToArray()) {
          if (!flags[(int)bit]) {
            tmpProps.Remove (bit);
          }
        }
        Props = tmpProps;
      }
    }
  }

  /// <summary>
  /// Four rectangle values, sent through a ByteOrderIgnorer around the link instead of the link
  /// itself.
  /// </summary>
  internal class NetRectangleDef : RectangleDef, Serializeable {
    public NetRectangleDef (XmlNode container) : base (container) {
      // empty
    }

    public void Write (DataLink dl) {
      ByteOrderIgnorer igno = new ByteOrderIgnorer (dl);
      igno.PutLong (Rectangle.Left);
      igno.PutLong (Rectangle.Top);
      igno.PutLong (Rectangle.Right);
      igno.PutLong (Rectangle.Bottom);
    }

    public void Read (DataLink dl) {
      ByteOrderIgnorer igno = new ByteOrderIgnorer (dl);
      // The initializer reads Left, Top, Right, Bottom in that order, matching Write.
      Rectangle = new Rectangle {
        Left = igno.GetLong(),
        Top = igno.GetLong(),
        Right = igno.GetLong(),
        Bottom = igno.GetLong()
      };
    }
  }
}
