/*
 * Converts a file-definition element, with its formats, to and from the data-link stream. Write
 * sends a fixed sequence: header, version, format and base-file counts, file type, field-reference
 * path, text, an empty cursor name, code page, largest format and key lengths, a flags byte, an
 * optional SQL statement, then base files, selectors, user tables, format names, format
 * definitions, object ID and base formats. Read consumes the same sequence and rebuilds attributes
 * and children. The counts sent up front size Read's later loops, so the two methods must stay in
 * step.
 */
using System;
using System.Xml;
using System.Collections.Specialized;

using CYRIVO.DataGate.Client.Properties;
using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.DataLink {
	class FileDefInfo : XmlElementConverter {
		/// <summary>
		/// The low four bits hold the duplicate-key mode and the two higher bits are independent
		/// flags. "allowed" is zero, so it means none of the duplicate-key bits is set.
		/// </summary>
		[Flags]
		private enum FileUsages {
			STATIC		= 0x0000010,
			JNMDFLT		= 0x0000020,
			allowed		= 0x0000000,
			none		= 0x0000001,
			fifo		= 0x0000002,
			lifo		= 0x0000004,
			arrival		= 0x0000008
		}

		/// <summary>
		/// Covers the four duplicate-key values; Read extracts the same bits with the literal 0x0F.
		/// </summary>
		private const FileUsages dupKeysMask = FileUsages.none | FileUsages.fifo | FileUsages.lifo | FileUsages.arrival;

		#region Constructors
		private static DataGate.Common.FileDefElement name;
		private static DataGate.Common.TextElement txtElemName;
		/// <summary>
		/// name must be created first because txtElemName takes its namespace from it.
		/// </summary>
		static FileDefInfo() {
			name					= new FileDefElement();
			txtElemName				= new TextElement(name.NamespaceURI);
		}
		#endregion
		public FileDefInfo(XmlNode node) : base(node, name) { }

		/// <summary>
		/// Filled on the first call and reused afterwards, so the format and key length methods
		/// share one query result.
		/// </summary>
		XmlNodeList fmtNodeList;
		public XmlNodeList GetFormatNodes() {
			if (fmtNodeList == null) {
				XmlNamespaceManager nsMgr = new XmlNamespaceManager(Doc.NameTable);
				nsMgr.AddNamespace("f", "http://schema.example/DataGate/Format");
				string xQlFmt = "./f:format";
				fmtNodeList = Element.SelectNodes(xQlFmt, nsMgr);
			}
			return fmtNodeList;
		}
		/// <summary>
		/// Returns the largest FormatLength over one FormatDef built per matched format node, so
		/// lengths 80 and 120 give 120; no element or no formats gives 0.
		/// </summary>
		public int GetFormatLength() {
			if (Element == null) return 0;

			int maxFmtLen = 0;
			foreach (XmlElement fmtElem in GetFormatNodes()) {
				FormatDef fmtDefinition = new FormatDef(fmtElem.ParentNode);
				maxFmtLen = Math.Max(maxFmtLen, fmtDefinition.FormatLength);
			}
			return maxFmtLen;
		}
		/// <summary>
		/// Same walk as GetFormatLength, but it keeps the largest KeyLength.
		/// </summary>
		public int GetKeyLength()    {
			if (Element == null) return 0;

			int maxKeyLen = 0;
			foreach (XmlElement fmtElem in GetFormatNodes()) {
				FormatDef fmtDefinition = new FormatDef(fmtElem.ParentNode);
				maxKeyLen = Math.Max(maxKeyLen, fmtDefinition.KeyLength);
			}
			return maxKeyLen;
		}
		public FileDefElement.FileType GetFileType() {
			if (Element == null) return FileDefElement.FileType.noFileType;
			// A missing fileType attribute is treated as "physical".
			string xFileType = GetAttribute("fileType", "physical");
			return FileDefElement.GetFileType(xFileType);
		}

		/// <summary>
		/// A missing element, a missing attribute or an unknown value all map to allowed (0), so no
		/// duplicate-key bit is sent.
		/// </summary>
		FileUsages GetDupKeys() {
			if (Element == null) return FileUsages.allowed;
			switch (GetAttribute("dupKeys", "allowed")) {
				case "none"   : return FileUsages.none;
				case "lifo"   : return FileUsages.lifo;
				case "fifo"   : return FileUsages.fifo;
				case "arrival": return FileUsages.arrival;
				case "allowed": 
				default       : return FileUsages.allowed;
			}
		}

		#region Overrides

		public override void Write(DataLink dl) {
			FileDefHeader fileDefHeader = new FileDefHeader(); fileDefHeader.Write(dl);
			bool before1_2 = (int)dl.PeerVersion < 0x05000005 ||
				((int)dl.PeerVersion >= 0x06000000 && (int)dl.PeerVersion < 0x06020000);
			FileDefVersion fileDefVersion = before1_2 ? 
				new FileDefVersion(Element,1,0,2,0) : new FileDefVersion(Element,1,0,3,0); 
			fileDefVersion.Write(dl);
			dl.PutShort(GetChildCount("format", "http://schema.example/DataGate/Format"));// number of formats (we know at least one is present)
			BaseFileCollection baseFiles = new BaseFileCollection(Element, 0, BaseFile.Factory, false); 
			dl.PutShort(baseFiles.Count);						//	number of base files
			dl.PutByte((byte)GetFileType());
			string xmlFldRefFile = GetAttribute("refFieldsFilePath");
			// The "*FIELDREF" value is sent as an empty string, so Read then sets no
			// refFieldsFilePath attribute.
			PersistStrWrap fldRefFile = new PersistStrWrap(	(xmlFldRefFile == "*FIELDREF") ? String.Empty : xmlFldRefFile );
			fldRefFile.Write(dl);
			FileDefText text = new FileDefText(Element, txtElemName);
			text.Write(dl);
			// An empty string keeps the cursor-name slot that Read consumes and discards.
			PersistStrWrap sqlCursorName = new PersistStrWrap(); 
			sqlCursorName.Write(dl);
			// codePage defaults to 0; int.Parse throws if the attribute is not a number.
			dl.PutLong(int.Parse(GetAttribute("codePage", 0)));
			dl.PutShort(GetFormatLength());
			dl.PutShort(GetKeyLength());							//	Dataspace to copy key fields to.
			// Example: dupKeys="fifo", selectPath="static" and joinDefault true give 0x02 | 0x10 |
			// 0x20 = 0x32.
			FileUsages fileUsages = GetDupKeys();
			string xSelectPath = GetAttribute("selectPath", "dynamic");
			if (xSelectPath == "static") fileUsages |= FileUsages.STATIC;
			if (GetXsdBooleanAttribute("joinDefault", false)) fileUsages |= FileUsages.JNMDFLT;
			dl.PutByte((byte)fileUsages);
			// Whether the statement is sent depends on the version chosen above, and Read tests
			// the same flag on the version it reads back.
			if (fileDefVersion.doSqlStatement) {
				PersistStrWrap sqlStatement = new PersistStrWrap(GetAttribute("sqlStmt"));
				sqlStatement.Write(dl);
			}
			baseFiles.Write(dl);							//	base files 
			SelectorCollection fmtSel = new SelectorCollection(Element, 0);
			fmtSel.Write(dl);						//	we go of the first format for each base file.
			FileDefUserDefTable userDefTable = new FileDefUserDefTable(Element); userDefTable.Write(dl);
			FileDefUserRunTable userRunTable = new FileDefUserRunTable(Element); userRunTable.Write(dl);
			// Each Write advances to the next format sibling, so these loops send one entry per
			// format: first all names, then all definitions.
			FormatName fmtName = new FormatName(Element);
			while (fmtName.Element != null)	fmtName.Write(dl);

			// Here the reference-file flag is true whenever the attribute is non-empty, including
			// "*FIELDREF".
			FormatDef fmtDefinition = new FormatDef(Element, !String.IsNullOrEmpty(xmlFldRefFile));
			while (fmtDefinition.Element != null) fmtDefinition.Write(dl);
			// Without an objectID attribute the value -1 is sent.
			dl.PutLong(int.Parse(GetAttribute("objectID", (int) -1)));
			BaseFileCollection baseFormats = new BaseFileCollection(Element, 0, BaseFormat.Factory, false); 
			baseFormats.Write(dl);
		}
		public override void Read(DataLink dl) {
			CreateElement();
			FileDefHeader fileDefHeader = new FileDefHeader(); fileDefHeader.Read(dl);
			FileDefVersion fileDefVersion = new FileDefVersion(Element); fileDefVersion.Read(dl);
			int formatCount = dl.GetShort();					// number of formats
			int baseFileCount   = dl.GetShort();
			FileDefElement.FileType fileType = (FileDefElement.FileType) dl.GetByte(); 
			SetAttribute("fileType", FileDefElement.GetFileType(fileType));
			// A file of type join, multiformat, sqlLogical or simple with no base files is
			// rejected before anything else is read.
			if (baseFileCount < 1 && (
					(fileType == FileDefElement.FileType.join) || 
					(fileType == FileDefElement.FileType.multiformat) ||
					(fileType == FileDefElement.FileType.sqlLogical) ||
					(fileType == FileDefElement.FileType.simple)
				))
				throw new dgException(dgErrorNumber.dgErBADSRC, new ArgumentOutOfRangeException(Resources.dgInnerExc_BaseFileParameter, baseFileCount, Resources.dgInnerExc_MissingBaseFiles));

			PersistStrWrap fldRefFile = new PersistStrWrap(); fldRefFile.Read(dl);
			// An empty path leaves refFieldsFilePath absent.
			if (fldRefFile.Value.Length > 0)
				SetAttribute("refFieldsFilePath", fldRefFile);

			FileDefText text = new FileDefText(Element, txtElemName);
			text.Read(dl);
			PersistStrWrap sqlCursorName = new PersistStrWrap(); 
			sqlCursorName.Read(dl);
			SetAttribute("codePage", dl.GetLong());
			// This short is the largest format length that Write sent.
			SetAttribute("fileRecordLength", dl.GetShort());			// File length
			SetAttribute("maxKeyLength", dl.GetShort());						//	Dataspace to copy key fields to.
			BitVector32 fileMisc = new BitVector32(dl.GetByte());
			// Example: 0x32 decodes to dupKeys fifo, selectPath static and joinDefault true.
			FileUsages usage = (FileUsages) (0x0F & fileMisc.Data);
			SetAttribute("dupKeys", usage);
			SetAttribute("selectPath", (fileMisc[(int) FileUsages.STATIC]) ? "static" : "dynamic");
			SetAttribute("joinDefault", XmlConvert.ToString(fileMisc[(int)FileUsages.JNMDFLT]));

			if (fileDefVersion.doSqlStatement) {
				PersistStrWrap sqlStatement = new PersistStrWrap(); sqlStatement.Read(dl);
				if (sqlStatement.Value.Length > 0)
					SetAttribute("sqlStmt", sqlStatement.ToString().Trim());
			}
			BaseFileCollection baseFiles = new BaseFileCollection(Element, baseFileCount, BaseFile.Factory, true); baseFiles.Read(dl);

			SelectorCollection fmtSel = new SelectorCollection(Element, baseFileCount);
			fmtSel.Read(dl);								//	we go of the first format for each base file.

			FileDefUserDefTable userDefTable = new FileDefUserDefTable(Element); userDefTable.Read(dl);
			FileDefUserRunTable userRunTable = new FileDefUserRunTable(Element); userRunTable.Read(dl);

			FormatName fmtName = new FormatName(Element);
			// formatCount from the start of the stream drives both loops, matching Write's order
			// of all names first, then all definitions.
			for (int i = 0; i < formatCount; i++)
				fmtName.Read(dl);

			FormatDef fmtDefinition = new FormatDef(Element, fldRefFile.Value.Length > 0);
			for (int i = 0; i < formatCount; i++)
				fmtDefinition.Read(dl);

			int objectID = dl.GetLong();

			BaseFileCollection baseFormats = new BaseFileCollection(Element, baseFileCount, BaseFormat.Factory, false); baseFormats.Read(dl);
		}
		#endregion

	}
}
