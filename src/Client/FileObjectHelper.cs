/*
 * Wraps a file object so it can take data from an import file, move its creation attributes,
 * definition and members to and from XML, and give typed settings read from those XML documents.
 * Reading runs ReadXmlAttributes first, then ReadXmlContent. ReadXmlContent reads the
 * creation-attribute and definition documents, creates the file through ReadXmlCreate, and only
 * then reads members, because that creation step sets OkToReadXmlMembers. Writing uses the same
 * element order: fileCreateAttrDoc, then fileDefDoc, then members. FormatIDs and ReferencedFields
 * are computed from the definition on first access and cached in fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using CYRIVO.DataGate.Client.CopyData;
using CYRIVO.DataGate.Client.Properties;
using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.Providers;

namespace CYRIVO.DataGate.Client {
  internal class FileObjectHelper<T> : AdgObjectHelper<T>
    where T : AdgObject, IFileObject, IDgInternalFileObject {
    /// <summary>
    /// Maps subtypes to the fileType attribute written to XML. s_fileTypeToSubType is its inverse,
    /// and both must list the same seven pairs so that a written type reads back as the same
    /// subtype.
    /// </summary>
    private static readonly Hashtable s_subTypeToFileType = new Hashtable { { AdgSubTypes.Join, "join" }, { AdgSubTypes.Merge, "multiformat" }, { AdgSubTypes.OlePrint, "print" }, { AdgSubTypes.NetPrint, "netPrint" }, { AdgSubTypes.Physical, "physical" }, { AdgSubTypes.Simple, "simple" }, { AdgSubTypes.SqlLogical, "sqlLogical" }, };
    private static readonly Hashtable s_fileTypeToSubType = new Hashtable { { "join", AdgSubTypes.Join }, { "multiformat", AdgSubTypes.Merge }, { "print", AdgSubTypes.OlePrint }, { "netPrint", AdgSubTypes.NetPrint }, { "physical", AdgSubTypes.Physical }, { "simple", AdgSubTypes.Simple }, { "sqlLogical", AdgSubTypes.SqlLogical }, };

    /// <summary>
    /// Cache for FormatIDs; null until first read.
    /// </summary>
    private Hashtable m_formatIDs;
    /// <summary>
    /// Cache for ReferencedFields; null until first read.
    /// </summary>
    private string[] m_fieldRefs;

    /// <summary>
    /// Members stay unreadable until ReadXmlCreate either creates the file or finds it already
    /// present.
    /// </summary>
    public FileObjectHelper(T file) : base(file) {
      OkToReadXmlMembers = false;
    }

    public override AdgObjectElement SchemaID {
      get { return FileObjectElement.Default; }
    }

    [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope")]
    public IFileObject CopyFromImportFile(string filePath, CopyFromImportFileOptions options) {
      InternalCopyFromImportFile(filePath, options, true);
      return HelpedObject;
    }

    [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope")]
    public IFileObject AsyncCopyFromImportFile(string filePath, CopyFromImportFileOptions options) {
      InternalCopyFromImportFile(filePath, options, false);
      return HelpedObject;
    }

    /// <summary>
    /// Both checks run before the connection is touched, so a missing file or null options fails
    /// with a dgException that wraps the matching standard exception.
    /// </summary>
    private void InternalCopyFromImportFile(string filePath, CopyFromImportFileOptions options, bool block) {
      if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath)) {
        throw new dgException(dgErrorNumber.dgEaNOFILE, new FileNotFoundException(MiscMessages.FileObjectHelper_FileNotFound, filePath));
      }

      if (options == null) {
        throw new dgException(dgErrorNumber.dgEINVARG, new ArgumentNullException("options"));
      }

      StringBuilder mbrLib, fileLib;
      // The library part of the object name decides the route. An empty library is treated as
      // *LIBL, so a bare file name takes the native path.
      PathUtil.SplitName(((IAdgObject)HelpedObject).ToString(), out mbrLib, out fileLib);
      string lib = mbrLib.ToString();
      if (lib.Length == 0) {
        lib = "*LIBL";
      }

      using (SourceProfile sp = HelpedObject.Connection.GetSourceProfileCopy()) {
        // The SQL command is used only for an explicit library on an SQL platform. QTEMP, *LIBL
        // and any non-SQL platform fall through to the native copy.
        if (!"QTEMP".Equals(lib, StringComparison.OrdinalIgnoreCase) && !"*LIBL".Equals(lib, StringComparison.OrdinalIgnoreCase) && sp.IsSqlPlatform) {
          // Replace is carried out by clearing the first member before the copy starts.
          if (options.MemberOptions == CopyMemberOptions.Replace) {
            HelpedObject.MemberObjects.First().Clear();
          }
          var cmd = new CopyFromImportFileSql{
            DataFile = filePath,
            File = HelpedObject.ToString(),
            Options = options
          };

          // Server is set only for a remote source; for *LOCAL it is left unset.
          if (!"*LOCAL".Equals(sp.Server, StringComparison.OrdinalIgnoreCase)) {
            cmd.Server = sp.Server;
          }
          if (block) {
            cmd.Copy();
          } else {
            cmd.AsyncCopy();
          }
        } else {
          var copy = new CopyFromImportFile();
          copy.DataFile = filePath;
          copy.File = HelpedObject.ToString();
          // The native copy always targets the first member.
          copy.Member = "*FIRST";
          copy.Options = options;
          copy.Connection = HelpedObject.Connection;
          
          if (options.MemberOptions == CopyMemberOptions.Replace) {
            HelpedObject.MemberObjects.First().Clear();
          }

          copy.Copy();
        }
      }
    }

    /// <summary>
    /// Subtypes missing from the table, such as Unknown, yield "noFileType", which GetSubType maps
    /// back to Unknown on read.
    /// </summary>
    public string GetFileType() {
      string fileType = s_subTypeToFileType[HelpedObject.AdgSubType] as string;
      return fileType ?? "noFileType";
    }

    [SuppressMessage("Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters", MessageId = "CYRIVO.DataGate.Common.dgException.#ctor(CYRIVO.DataGate.Common.dgErrorNumber,System.Exception)", Justification = "These messages can't be localized")]
    private static AdgSubTypes GetSubType(string fileType) {
      if (!s_fileTypeToSubType.ContainsKey(fileType)) {
        return AdgSubTypes.Unknown;
      }
      return (AdgSubTypes)s_fileTypeToSubType[fileType];
    }

    public bool OkToReadXmlMembers { get; private set; }

    /// <summary>
    /// Returns false when the base attribute read fails or when the context options filter the
    /// subtype out. In the filtered case subType becomes Unknown and objectID becomes 0. Example:
    /// fileType "physical" without WithPhysicalFiles sets skip to true and returns false.
    /// </summary>
    public bool ReadXmlAttributes(XmlReader reader, ReadXmlContext ctx, ref AdgSubTypes subType, ref int objectID) {
      if (!ReadXmlAttributes(reader, string.Empty, ctx)) { return false; }

      subType = GetSubType(reader["fileType"]);

      // Starts as true, so an Unknown subtype, which matches no case, is always skipped.
      bool skip =true;
      switch (subType) {
        case AdgSubTypes.Join:
        case AdgSubTypes.Merge:
        case AdgSubTypes.SqlLogical:
        case AdgSubTypes.Simple:
          skip = ! ctx.IsSet(XmlOptions.WithLogicalFiles);
          break;
        case AdgSubTypes.Physical:
          skip = !ctx.IsSet(XmlOptions.WithPhysicalFiles);
          break;
        case AdgSubTypes.OlePrint:
          skip = !ctx.IsSet(XmlOptions.WithOlePrintFiles);
          break;
        case AdgSubTypes.NetPrint:
          skip = !ctx.IsSet(XmlOptions.WithNetPrintFiles);
          break;
      }

      if (skip) {
        subType = AdgSubTypes.Unknown;
        objectID = 0;
      }

      ctx.InfoDbg(HelpedObject, XmlInfoMsgType.EndReadFileAttr);

      return !skip;
    }

    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
    [SuppressMessage("Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters", MessageId = "CYRIVO.DataGate.Client.ReadXmlContext.ErrorL2(CYRIVO.DataGate.Common.IAdgObject,System.Exception,CYRIVO.DataGate.Common.dgXmlDeserializer.XmlInfoMsgType,System.Object[])", Justification = "Messages will never be localized.")]
    public override void ReadXmlCreate(XmlReader reader, ReadXmlContext ctx) {
      // On non-SQL platforms, a file whose path ends in *FIELDREF is neither created nor given
      // members.
      if (!HelpedObject.Connection.SourceProfile.IsSqlPlatform && HelpedObject.m_pathname.EndsWith("*FIELDREF", StringComparison.OrdinalIgnoreCase)) {
        ctx.InfoL1(HelpedObject, XmlInfoMsgType.SkippingStarFieldRefFile, HelpedObject.m_pathname);
        OkToReadXmlMembers = false;
      } else {
        try {
          CreateParentLib(ctx);
          base.ReadXmlCreate(reader, ctx);
          OkToReadXmlMembers = true;

        } catch (dgException ex) {
          // An existing file (dgEmDUPOBJ) still accepts members; any other failure blocks them.
          OkToReadXmlMembers = ex.Error == dgErrorNumber.dgEmDUPOBJ;
          // When ErrorL2 returns true, the exception is rethrown unless it is a duplicate and
          // IgnoreDuplicates is set. When ErrorL2 returns false, the error is swallowed and
          // reading continues.
          if (ctx.ErrorL2(HelpedObject, ex, XmlInfoMsgType.FileCreationFailure, HelpedObject.m_pathname)) {
            // We are creating the file if it doesn't exist. If it exists ignore the error.
            if (ex.Error != dgErrorNumber.dgEmDUPOBJ || !ctx.IsSet(XmlOptions.IgnoreDuplicates)) {
              throw;
            }
          }
        }
      }
    }

    /// <summary>
    /// Reads a print creation element into a fresh object and assigns it only after the read
    /// completes.
    /// </summary>
    private void ReadPrintCreateAttrInternal(XmlReader reader) {
      var pca = HelpedObject.ConstructEmptyPrintCreateAttr();
      pca.ReadXml(reader);
      HelpedObject.PrintCreationAttr = pca;
    }

    /// <summary>
    /// Accepts either a print creation element or a data-file creation document, chosen by the
    /// element the reader is on. The document case is read through a validating reader.
    /// </summary>
    public void ReadCreationAttributes(XmlReader reader) {
      var pca = PrintCreateAttr.SchemaID;
      if (reader.IsStartElement(pca.LocalName, pca.NamespaceURI)) {
        ReadPrintCreateAttrInternal(reader);
      } else {
        using (AdgObject.GetValidatingReader(ref reader, pca.SchemaLoc)){
          HelpedObject.CreationAttributes = AdgObject.ReadXmlDoc(reader);
        }
      }
    }

    /// <summary>
    /// Reads the fileCreateAttrDoc wrapper: print subtypes hold a print creation element, all
    /// others a creation document. ctxForMbrs starts as ctx and is replaced only in the
    /// single-member case below.
    /// </summary>
    private void ReadCreationAttributesDoc(XmlReader reader, ReadXmlContext ctx,
      out ReadXmlContext ctxForMbrs) {
      ctxForMbrs = ctx;
      reader.ReadStartElement("fileCreateAttrDoc", HelpedObject.SchemaID.NamespaceURI);
      if (HelpedObject.AdgSubType == AdgSubTypes.OlePrint || HelpedObject.AdgSubType == AdgSubTypes.NetPrint) {
        ctx.InfoDbg(HelpedObject, XmlInfoMsgType.BeginReadCreateAttr);

        ReadPrintCreateAttrInternal(reader);
      } else {
        ctx.InfoDbg(HelpedObject, XmlInfoMsgType.BeginReadDbfCreateAttr);

        HelpedObject.CreationAttributes = AdgObject.ReadXmlDoc(reader);

        // For sql platform files we match the file type and name with the member type and names in the xml doc.
        if (HelpedObject.Connection.SourceProfile.IsSqlPlatform && DatabaseSupportsMultiMember) {
          // Physical files, or peers older than SupportAttributesisMember, check maxMembers. A
          // value of 0 or 1 (for example maxMembers="1") gives members a context with
          // UseStarFileForMbrData cleared; a missing or non-numeric value keeps ctx.
          if (HelpedObject.AdgSubType == AdgSubTypes.Physical || HelpedObject.Connection.GetPeerVersion() < DataLink.ProtoLevel.SupportAttributesisMember) {
            var xmlDoc = HelpedObject.CreationAttributes;
            XmlNode fnode = xmlDoc == null ? null : xmlDoc.FirstChild;
            if (fnode != null) {
              string maxMembers = fnode.Attributes["maxMembers"] != null ? fnode.Attributes["maxMembers"].Value : null;
              int val;
              if (maxMembers != null && int.TryParse(maxMembers, out val)) {
                if (val == 1 || val == 0) {
                  var xopt = ctx.Options & ~XmlOptions.UseStarFileForMbrData;
                  ctxForMbrs = new ReadXmlContext(xopt, ctx);
                }
              }
            }
          }
        }
      }
      reader.ReadEndElement();

      ctx.InfoDbg(HelpedObject, XmlInfoMsgType.EndReadCreateAttr);
    }

    public void ReadDefinition(XmlReader reader) {
      using (AdgObject.GetValidatingReader(ref reader, HelpedObject.SchemaID.SchemaLoc)) {
        HelpedObject.Definition = AdgObject.ReadXmlDoc(reader);
      }
    }

    /// <summary>
    /// Reads the fileDefDoc wrapper into Definition; it must follow the creation-attribute document
    /// in the stream.
    /// </summary>
    private void ReadDefinitionDoc(XmlReader reader, XmlContext ctx) {
      ctx.InfoDbg(HelpedObject, XmlInfoMsgType.BeginReadFileDef);
      
      reader.ReadStartElement("fileDefDoc", HelpedObject.SchemaID.NamespaceURI);
      HelpedObject.Definition = AdgObject.ReadXmlDoc(reader);
      reader.ReadEndElement();

      ctx.InfoDbg(HelpedObject, XmlInfoMsgType.EndReadFileDef);
    }

    /// <summary>
    /// Order matters: the definition must be loaded and adjusted before ReadXmlCreate builds the
    /// file from it, and members are read only after creation has set OkToReadXmlMembers.
    /// </summary>
    public void ReadXmlContent(XmlReader reader, ReadXmlContext ctx, ref IMember[] mbrs) {
      ReadXmlContext ctxForMbrs;
      ReadCreationAttributesDoc(reader, ctx, out ctxForMbrs);
      ReadDefinitionDoc(reader, ctx);
      
      // RemoveFieldReferenceInfo takes priority; the SQL field-reference marking below runs only
      // when it is not set.
      if (ctx.IsSet(XmlOptions.RemoveFieldReferenceInfo)) {
        var xmlFileDef = new XmlFileDef(new FileDefInfo(HelpedObject.Definition));
        xmlFileDef.RemoveFieldReferenceInfo();
      } else if (HelpedObject.AdgSubType == AdgSubTypes.Physical) {
        if (HelpedObject.Connection.SourceProfile.IsSqlPlatform) {
          // If this file and its reference fields file does not have the right context
          // for an sql file, then we need to modify the format to indicate that this is an
          // sql file and has the reference to a fieldref file.
          HelpedObject.GetFileDefinitionObject().SetSqlFieldReferenceFile();
        }
      }

      ReadXmlCreate(reader, ctx);

      // Members that read successfully are collected only when RetainObjectTree is set; otherwise
      // each one is disposed after reading.
      ArrayList retained = ctx.IsSet(XmlOptions.RetainObjectTree) ? new ArrayList() : null;
      
      // Without multi-member support, the earlier member context is replaced. Members go to
      // *FIRST, or, with UseStarFileForMbrData, to a member named after the object part of the
      // file's path.
      if (!DatabaseSupportsMultiMember) {
        ctxForMbrs = new ReadXmlContext(ctx) {
          Member = "*FIRST"
        };
        if (ctxForMbrs.IsSet(XmlOptions.UseStarFileForMbrData)) {
          StringBuilder lib, obj;
          PathUtil.SplitName(HelpedObject.m_pathname, out lib, out obj);
          ctxForMbrs.Member = obj.ToString();
        }
      }
      while(reader.IsStartElement(MbrObjectElement.Default.LocalName, MbrObjectElement.Default.NamespaceURI)) {
        // When members are turned off or creation failed, member elements are still consumed with
        // Skip, so the reader ends up past every member element.
        if (!ctxForMbrs.IsSet(XmlOptions.WithMembers) || !OkToReadXmlMembers) {
          ctxForMbrs.InfoDbg(HelpedObject, XmlInfoMsgType.SkippingMember);
          reader.Skip();
        } else {
          var mbr = AdgFactory.NewMember(HelpedObject.Connection, HelpedObject.m_pathname) as IXmlObjectStreamer;
          // A member that failed to read, or that read but is not retained, is disposed.
          if (mbr.ReadXmlInternal(reader, null, ctxForMbrs) && retained != null) {
            retained.Add(mbr);
          } else {
            ((IDisposable)mbr).Dispose();
          }
        }
      }

      // mbrs is left unchanged when RetainObjectTree is not set.
      if (retained != null) {
        mbrs = retained.ToArray(typeof (IMember)) as IMember[];
      }
     
      ctxForMbrs.InfoDbg(HelpedObject, XmlInfoMsgType.EndReadFileContent);
    }

    /// <summary>
    /// Writes fileType from GetFileType; an unmapped subtype writes "noFileType".
    /// </summary>
    public void WriteXmlAttributes(XmlWriter writer, WriteXmlContext ctx) {
      string fileType = GetFileType();
      if (!string.IsNullOrEmpty(fileType)) {
        writer.WriteAttributeString("fileType", fileType);
      }
      ctx.InfoDbg(HelpedObject, XmlInfoMsgType.EndWriteFileAttr);
    }

    public void WriteDataCreationAttributes(XmlWriter writer) {
      HelpedObject.CreationAttributes.DocumentElement.WriteTo(writer);
    }

    /// <summary>
    /// Non-print files write an empty print creation element built for this file; print files write
    /// their stored one.
    /// </summary>
    private void WritePrintCreateAttr(XmlWriter writer) {
      if (HelpedObject.AdgSubType != AdgSubTypes.OlePrint && HelpedObject.AdgSubType != AdgSubTypes.NetPrint) {
        PrintCreateAttr pca = HelpedObject.ConstructEmptyPrintCreateAttr();
        pca.WriteXml(writer);
      } else {
        HelpedObject.PrintCreationAttr.WriteXml(writer);
      }
    }

    /// <summary>
    /// Print subtypes write the print element; other subtypes write the root of CreationAttributes,
    /// which must then be non-null.
    /// </summary>
    public void WriteCreationAttributes(XmlWriter writer) {
      if (HelpedObject.AdgSubType == AdgSubTypes.OlePrint || HelpedObject.AdgSubType == AdgSubTypes.NetPrint) {
        WritePrintCreateAttr(writer);
      } else {
        WriteDataCreationAttributes(writer);
      }
    }

    private void WriteCreationAttributesDoc(XmlWriter writer, XmlContext ctx) {
      writer.WriteStartElement("fileCreateAttrDoc", HelpedObject.SchemaID.NamespaceURI);
      
      ctx.InfoDbg(HelpedObject, XmlInfoMsgType.BeginWriteCreateAttr);
      
      WriteCreationAttributes(writer);
      
      writer.WriteEndElement();
      
      ctx.InfoDbg(HelpedObject, XmlInfoMsgType.EndWriteCreateAttr);
    }

    private void WriteDefinitionDoc(XmlWriter writer, XmlContext ctx) {
      ctx.InfoDbg(HelpedObject, XmlInfoMsgType.BeginWriteFileDef);
      
      writer.WriteStartElement("fileDefDoc", HelpedObject.SchemaID.NamespaceURI);
      HelpedObject.WriteDefinition(writer);
      writer.WriteEndElement();
      
      ctx.InfoDbg(HelpedObject, XmlInfoMsgType.EndWriteFileDef);
    }

    /// <summary>
    /// Writes in the order ReadXmlContent expects: creation attributes, then definition, then
    /// member elements.
    /// </summary>
    public void WriteXmlContent(XmlWriter writer, WriteXmlContext ctx) {
      WriteCreationAttributesDoc(writer, ctx);
      WriteDefinitionDoc(writer, ctx);

      if (ctx.IsSet(XmlOptions.WithMembers)) {
        IEnumerable<IMember> members = HelpedObject.MemberObjects;
        
        // OnlyOneMember has no effect on a file with no members, which writes no member elements.
        if (members.Any() && ctx.IsSet(XmlOptions.OnlyOneMember)) {
          if (!ctx.IsSet(XmlOptions.MergeMembers)) {
            // Prefers the member whose name matches the file, ignoring case, and falls back to the
            // first member. For example, file CUST with members A and CUST exports CUST.
            IMember mbr = HelpedObject.MemberObjects
              .FirstOrDefault(m => string.Equals(m.Basename, HelpedObject.Basename, StringComparison.OrdinalIgnoreCase));

            if (mbr == null) {
              mbr = HelpedObject.MemberObjects.First();
              ctx.InfoL2(HelpedObject, XmlInfoMsgType.StarFirstMemberExport, mbr.Basename);
            } else {
              ctx.InfoL2(HelpedObject, XmlInfoMsgType.StarFileMemberExport, mbr.Basename);
            }
            members = new[] {mbr};
          } else {
            ctx.InfoL2(HelpedObject, XmlInfoMsgType.MergeMemberExport, ToString(), HelpedObject.Basename);
            // With MergeMembers, a single MergeMember wrapping the whole file is written instead
            // of any real member.
            members = new MergeMember[] { new MergeMember(HelpedObject) };
          }
        }

        ctx.InfoL2(HelpedObject, XmlInfoMsgType.BeginWriteMembers);
        foreach (AdgObject mbr in members) {
          WriteXmlContext ctxForMbrs = ctx;
          // Only physical files keep UseStarFileForMbrData for their members; every other subtype
          // writes its members with that option cleared.
          if (HelpedObject.AdgSubType != AdgSubTypes.Physical) {
            ctxForMbrs = new WriteXmlContext(ctx.Options & ~XmlOptions.UseStarFileForMbrData, ctx);
          }
          mbr.WriteXmlInternal(writer, ctxForMbrs);
        }
      } else {
        ctx.InfoL2(HelpedObject, XmlInfoMsgType.SkippingAllMembers);
      }
      ctx.InfoDbg(HelpedObject, XmlInfoMsgType.EndWriteFileContent);
    }

    /// <summary>
    /// Maps each format name to its formatID attribute, taken from the format elements in the
    /// Format namespace, and leaves out *basefmt. The table is built once and is empty when
    /// Definition is null. A repeated format name makes Hashtable.Add throw.
    /// </summary>
    public Hashtable FormatIDs {
      get {
        if (m_formatIDs == null) {
          m_formatIDs = new Hashtable();
          XmlDocument fileDef = HelpedObject.Definition;
          if (fileDef != null) {
            foreach (XmlElement fmtElem in fileDef.GetElementsByTagName("format", "http://schema.cyrivo.com/DataGate/Format").Cast<XmlElement>()) {
              XmlAttributeCollection attrs = fmtElem.Attributes;
              string formatName = attrs["name"].Value;
              if ("*basefmt".Equals(formatName, StringComparison.OrdinalIgnoreCase)) { continue; }
              XmlAttribute attrFormatID = attrs["formatID"];
              m_formatIDs.Add(formatName, attrFormatID.Value);
            }
          }
        }
        return m_formatIDs;
      }
    }

    /// <summary>
    /// Looks for any element named keys in the definition, matched by name without a namespace;
    /// false when Definition is null.
    /// </summary>
    public bool HasKeys {
      get {
        XmlDocument fileDef = HelpedObject.Definition;
        return fileDef != null && fileDef.GetElementsByTagName("keys").Count > 0;
      }
    }

    /// <summary>
    /// Reads the attribute from the first child of CreationAttributes; returns an empty string when
    /// the document is null or the attribute is absent.
    /// </summary>
    private string GetCreationAttributeValue(string attribute) {
      string val = string.Empty;
      if (HelpedObject.CreationAttributes != null) {
        XmlAttribute attr = HelpedObject.CreationAttributes.FirstChild.Attributes[attribute];
        val = attr != null ? attr.Value : string.Empty;
      }
      return val;
    }

    /// <summary>
    /// Falls back to 60 when waitForFile is absent or not an integer: "30" gives 30, and "" gives
    /// 60.
    /// </summary>
    public int FileWaitTime {
      get {
        int val;
        if (!int.TryParse(GetCreationAttributeValue("waitForFile"), out val)) {
          return 60;
        }
        return val;
      } 
    }

    /// <summary>
    /// Same rule as FileWaitTime, using waitForRecord.
    /// </summary>
    public int RecordWaitTime {
      get {
        int val;
        if (!int.TryParse(GetCreationAttributeValue("waitForRecord"), out val)) {
          return 60;
        }
        return val;
      } 
    }

    /// <summary>
    /// Parses shareType ignoring case. A missing value (empty string) or an unknown name makes
    /// Enum.Parse throw a SystemException-derived error, which is caught and leaves cShareTypes as
    /// the result.
    /// </summary>
    public ShareTypes ShareType { 
      get {
        ShareTypes shareType = ShareTypes.cShareTypes;
        try {
          shareType = (ShareTypes)Enum.Parse(typeof(ShareTypes), GetCreationAttributeValue("shareType"), true);
        } catch (dgException) { 
        } catch (SystemException) {
        }
        return shareType;
      } 
    }

    /// <summary>
    /// False unless reuseDeleted parses as a boolean, such as "true" or "False".
    /// </summary>
    public bool ReuseDeleted {
      get {
        bool reuseDeleted;
        if (!bool.TryParse(GetCreationAttributeValue("reuseDeleted"), out reuseDeleted)) {
          return false;
        }
        return reuseDeleted;
      } 
    }

    /// <summary>
    /// Reads fileRecordLength from the definition root; 0 when the attribute is missing or not an
    /// integer. Definition itself must be non-null.
    /// </summary>
    public int RecordLength {
      get {
        XmlElement   docElement   = HelpedObject.Definition.DocumentElement;
        XmlAttributeCollection lengthAttrib = null == docElement        ? null : docElement.Attributes;
        XmlAttribute reclenAttrib = null == lengthAttrib        ? null : lengthAttrib["fileRecordLength"];
        int          reclen;
        return null == reclenAttrib || !int.TryParse(reclenAttrib.Value, out reclen)
          ? 0
          : reclen;
      }
    }

    /// <summary>
    /// Collects fieldName from each child of the first fields element that has a
    /// fieldAttr/reference, in field order. The array is cached after the first call.
    /// </summary>
    public string[] ReferencedFields {
      get {
        if (m_fieldRefs == null) {
          var fieldRefs = new List<string>();

          foreach (XmlNode field in HelpedObject.Definition.GetElementsByTagName("fields")[0].ChildNodes) {
            XmlElement fieldAttr = field["fieldAttr"];
            if (fieldAttr != null) {
              XmlElement reference = fieldAttr["reference"];
              if (reference != null) {
                fieldRefs.Add(reference.Attributes["fieldName"].Value);
              }
            }
          }
          m_fieldRefs = fieldRefs.ToArray();
        }
        return m_fieldRefs;
      }
    }

    /// <summary>
    /// Reads refFieldsFilePath from the definition's fileDef child element; returns an empty string
    /// when either is missing.
    /// </summary>
    public string ReferenceFieldsFilePath {
      get {
        XmlElement fileDef = HelpedObject.Definition["fileDef"];
        XmlAttribute refFieldsFilePathAttr = null == fileDef        ? null : fileDef.Attributes["refFieldsFilePath"];
        return null == refFieldsFilePathAttr ? string.Empty : refFieldsFilePathAttr.Value;
        }
    }
  }
}
