/*
 * Collects the XML element and attribute names, namespace URIs and fixed attribute values used to
 * read and write DataGate definition documents, grouped by namespace. Each element class passes
 * its own element name, and usually its namespace URI, up to SchemaElementName, mostly through one
 * intermediate class per namespace, so an instance names one element in one namespace. A few
 * classes also convert between attribute text and enum values through pairs of static Hashtables,
 * or clamp numeric attribute values into range. The AdgObjectElement family adds an XSD file name
 * and exposes one shared Default instance per element.
 */
using System;

namespace CYRIVO.DataGate.Common {
	#region DG8 Format Elements

	/// <summary>
	/// Element and attribute names for a reference that can override a field's name, type, default
	/// value, text and headings; only the element name is passed to FieldTypeAttrNamespace.
	/// </summary>
	internal class ReferenceElement : FieldTypeAttrNamespace {
		public const string ElemName = "reference";
		public const string OnAtt = "overriddenName";
		public const string OtyAtt = "overriddenType";
		public const string OdvAtt = "overriddenDefaultValue";
		public const string OtxAtt = "overriddenText";
		public const string OhAtt = "overriddenHeadings";
		public const string FnAtt = "fieldName";
		public ReferenceElement()
			: base(ElemName) { }
	}
	internal class FormatFieldAttrElement : FieldTypeAttrNamespace {
		public const string ElemName = "fieldAttr";
		public const string NmAttr = "name";
		public FormatFieldAttrElement()
			: base(ElemName) { }
	}

	#endregion

	#region Field Namespace

	/// <summary>
	/// The constructor is public, unlike those of FormatNamespace and FileDefNamespace, so a
	/// field-namespace name can be built directly without a subclass.
	/// </summary>
	internal class FieldNamespace : SchemaElementName {
		public const string NSpace = "http://schema.cyrivo.com/DataGate/Field";
		public FieldNamespace(string element)
			: base(element, NSpace) { }
	}
	#region Field Elements

	/// <summary>
	/// Base for elements that build a field from source data; its two attribute names locate the
	/// source by file index and position, and each subclass below supplies only its element name.
	/// </summary>
	internal class LogicalFieldElement : FieldNamespace {
		public const string SfAtt = "srcFileIndex";
		public const string SpAtt = "srcPosition";
		public LogicalFieldElement(string element)
			: base(element) { }
	}

	internal class ConcatBaseElement : LogicalFieldElement {
		public const string ElemName = "concatBase";
		public ConcatBaseElement()
			: base(ElemName) { }
	}

	internal class ConcatElement : LogicalFieldElement {
		public const string ElemName = "concat";
		public ConcatElement()
			: base(ElemName) { }
	}

	internal class SubstrElement : LogicalFieldElement {
		public const string ElemName = "substr";
		public const string StAtt = "start";
		public const string LenAtt = "end";
		public SubstrElement()
			: base(ElemName) { }
	}

	internal class CopyElement : LogicalFieldElement {
		public const string ElemName = "copy";
		public CopyElement()
			: base(ElemName) { }
	}

	internal class DerivationElement : FieldNamespace {
		public const string ElemName = "derivation";
		public DerivationElement()
			: base(ElemName) { }
	}

	internal class FormatFieldElement : FieldNamespace {
		public const string ElemName = "field";
		public const string BufAtt = "location";
		public const string FuAtt = "fieldUsage";
		public const string VarlenAtt = "variableLength";
		public const string NullAtt = "allowNulls";
		public const string FlAtt = "fieldLength";

		public const string FuBoth = "both";
		public const string FuNeither = "neither";
		public const string FuInput = "input";
		public const string FuOutput = "output";

		/// <summary>
		/// Used when the fieldUsage attribute is absent; GetFieldUsage falls back to the same
		/// value, so a missing attribute and an unrecognised one both mean both.
		/// </summary>
		public const string FuAttDefault = FuBoth;

		public FormatFieldElement()
			: base(ElemName) { }

		/// <summary>
		/// Matches the attribute text exactly and case-sensitively against the four constants. Any
		/// other text, including null or "Input", returns BOTH instead of failing, so a misspelt
		/// value is read as both.
		/// </summary>
		public static FieldUsages GetFieldUsage(string fu) {
			switch (fu) {
			case FuBoth: return FieldUsages.BOTH;
			case FuNeither: return FieldUsages.NEITHER;
			case FuInput: return FieldUsages.INPUT;
			case FuOutput: return FieldUsages.OUTPUT;
			default: return FieldUsages.BOTH;
			}
		}

	}

	#endregion
	#endregion
	#region Format Namespace

	internal class FormatNamespace : SchemaElementName {
		public const string NSpace = "http://schema.cyrivo.com/DataGate/Format";
		/// <summary>
		/// Protected, so format-namespace names exist only through the subclasses below.
		/// </summary>
		protected FormatNamespace(string element)
			: base(element, NSpace) { }
	}
	#region Format Elements

	#region Key Elements

	internal class FormatKeyInfoElement : FormatNamespace {
		public const string ElemName = "keyInfo";
		public const string NmAttr = "name";
		public const string DscAtt = "descending";
		public const string AvAtt = "absValue";
		public const string SgnAtt = "signed";
		public const string UnsAtt = "unsigned";
		public const string DigAtt = "digit";
		public const string ZnAtt = "zone";
		public const string AltAtt = "altSeq";
		public const string SepAtt = "separator";

		public FormatKeyInfoElement()
			: base(ElemName) { }
	}

	internal class FormatKeysElement : FormatNamespace {
		/// <summary>
		/// Private, unlike most ElemName constants, so code outside this class cannot refer to the
		/// element name and can only construct the element; SelOmitElement does the same.
		/// </summary>
		private const string ElemName = "keys";
		public FormatKeysElement()
			: base(ElemName) { }
	}

	internal class FormatFieldsElement : FormatNamespace {
		public const string ElemName = "fields";
		public FormatFieldsElement()
			: base(ElemName) { }
	}

	#endregion
	#region SelectOmit Format Elements

	internal class SelOmitBinRuleElement : FormatNamespace {
		public const string ElemName = "binaryRule";
		public const string BinAtt = "binary";
		public SelOmitBinRuleElement()
			: base(ElemName) { }
	}

	internal class SelOmitTextRuleElement : FormatNamespace {
		public const string ElemName = "textRule";
		public const string TxtAtt = "text";
		public SelOmitTextRuleElement()
			: base(ElemName) { }
	}

	internal class SelOmitRuleElement : FormatNamespace {
		public const string ElemName = "rule";
		public const string RtAtt = "ruleType";
		public const string RtAttSelect = "select";
		public const string RtAttOmit = "omit";
		public SelOmitRuleElement()
			: base(ElemName) { }
	}

	internal class SelOmitElement : FormatNamespace {
		private const string ElemName = "selectOmit";
		public SelOmitElement()
			: base(ElemName) { }
	}

	#endregion
	#region Base Format Element

	internal class FormatElement : FormatNamespace {
		public const string ElemName = "format";
		public const string NmAtt = "name";
		public const string FmtIdAtt = "formatID";
		public const string DefBlAtt = "defaultBlank";
		public const string CfAtt = "clonedFormat";

		/// <summary>
		/// Attributes for the binary and zoned number representation of a format; zpRep takes
		/// ZpAs400 or ZpAscii and defaults to ascii.
		/// </summary>
		public const string MsbfAtt = "biRepMSBF";
		public const string SgnAtt = "biRepSigned";
		public const string ZpAtt = "zpRep";

		public const string FibAtt = "fieldInheritenceBase";

		public const string ZpAs400 = "as400";
		public const string ZpAscii = "ascii";
		public const string ZpAttDefault = ZpAscii;
		public const string Anonymous = "*basefmt";

		public FormatElement()
			: base(ElemName) { }
	}

	#endregion
	internal class PrintPropertiesElement : FormatNamespace {
		public const string ElemName = "printProperties";
		public PrintPropertiesElement()
			: base(ElemName) { }
	}
	#endregion
	#endregion
	#region File Definition Namespace

	internal class FileDefNamespace : SchemaElementName {
		public const string NSpace = "http://schema.cyrivo.com/DataGate/FileDef";
		protected FileDefNamespace(string element)
			: base(element, NSpace) { }
	}

	internal class FileDefElement : FileDefNamespace {
		#region Attribute Names

		public const string ElemName = "fileDef";
		public const string FtAtt = "fileType";
		public const string CpAtt = "codePage";

		public const string RcdLenAtt = "fileRecordLength";
		public const string MaxKeyLenAtt = "maxKeyLength";
		public const string DupKeyAtt = "dupKeys";

		public const string SqlStmtAtt = "sqlStmt";
		public const string SelPathAtt = "selectPath";
		public const string JdefAtt = "joinDefault";
		public const string RffAtt = "refFieldsFilePath";

		public const string ObjidAtt = "objectID";

		#endregion
		#region Attribute Values

		/// <summary>
		/// selectPath attribute values; an absent attribute is treated as dynamic.
		/// </summary>
		public const string SpStatVal = "static";
		public const string SpDynVal = "dynamic";
		public const string SelPathAttDefault = SpDynVal;

		/// <summary>
		/// Each value is the byte code of a character, e.g. physical is 'P' = 80 and join is 'J' =
		/// 74, while textPrint and as400Print use 0xFE and 0xFF. noFileType (0) is not a key in any
		/// of the three tables below, so the conversion methods cannot handle it.
		/// </summary>
		public enum FileType : byte {
			noFileType = 0,
			physical = (byte)'P',
			simple = (byte)'S',
			multiformat = (byte)'M',
			join = (byte)'J',
			sqlLogical = (byte)'Q',
			print = (byte)'O',
			netPrint = (byte)'N',
			textPrint = (byte)'\xfe',
			as400Print = (byte)'\xff'
		}
		public const string FtPhys = "physical";
		public const string FtSimp = "simple";
		public const string FtMult = "multiformat";
		public const string FtJoin = "join";
		public const string FtSql = "sqlLogical";
		public const string FtPrint = "print";
		public const string FtNet = "netPrint";
		public const string FtText = "textPrint";
		public const string FtAs400 = "as400Print";

		public const string FtAttDefault = FtPhys;

		/// <summary>
		/// dupKeys attribute values; an absent attribute is treated as allowed.
		/// </summary>
		public const string DupAllowed = "allowed";
		public const string DupNone = "none";
		public const string DupFifo = "fifo";
		public const string DupLifo = "lifo";
		public const string DupArrival = "arrival";
		public const string DupKeyAttDefault = DupAllowed;
		#endregion

		// Transformations
		readonly static System.Collections.Hashtable s_ftToStr = new System.Collections.Hashtable(9) {
			{FileType.physical,	FtPhys},
			{FileType.simple,	FtSimp},
			{FileType.multiformat,	FtMult},
			{FileType.join,	FtJoin},
			{FileType.sqlLogical, FtSql},
			{FileType.print,	FtPrint},
			{FileType.netPrint,	FtNet},
			{FileType.textPrint,	FtText},
			{FileType.as400Print,	FtAs400}
		};
		/// <summary>
		/// Inverse of s_ftToStr. Both tables must be edited together so that converting a type to
		/// text and back returns the same type. String keys are compared case-sensitively.
		/// </summary>
		readonly static System.Collections.Hashtable s_strToFt = new System.Collections.Hashtable(9) {
			{FtPhys,	FileType.physical},
			{FtSimp,	FileType.simple},
			{FtMult,	FileType.multiformat},
			{FtJoin,	FileType.join},
			{FtSql,		FileType.sqlLogical},
			{FtPrint,	FileType.print},
			{FtNet,		FileType.netPrint},
			{FtText,		FileType.textPrint},
			{FtAs400,	FileType.as400Print}
		};
		/// <summary>
		/// The mapping is many-to-one: netPrint, textPrint and as400Print all give
		/// AdgSubTypes.NetPrint, so a subtype cannot be turned back into a single FileType.
		/// </summary>
		readonly static System.Collections.Hashtable s_ftToSt = new System.Collections.Hashtable(9) {
			{FileType.physical,	AdgSubTypes.Physical},
			{FileType.simple,	AdgSubTypes.Simple},
			{FileType.multiformat,	AdgSubTypes.Merge},
			{FileType.join,	AdgSubTypes.Join},
			{FileType.sqlLogical, AdgSubTypes.SqlLogical},
			{FileType.print,	AdgSubTypes.OlePrint},
			{FileType.netPrint,	AdgSubTypes.NetPrint},
			{FileType.textPrint,	AdgSubTypes.NetPrint},
			{FileType.as400Print, AdgSubTypes.NetPrint}
		};

		public FileDefElement()
			: base(ElemName) {
		}
		/// <summary>
		/// A Hashtable miss yields null, so a value with no entry, such as noFileType, returns
		/// null.
		/// </summary>
		public static string GetFileType(FileType ft) {
			return (string)s_ftToStr[ft];
		}
		/// <summary>
		/// Unknown or differently cased text, such as "Physical", gets null from the Hashtable, and
		/// unboxing that null to FileType throws NullReferenceException. A null argument makes the
		/// Hashtable throw ArgumentNullException.
		/// </summary>
		public static FileType GetFileType(string ft) {
			return (FileType)s_strToFt[ft];
		}
		/// <summary>
		/// Fails like the string overload for a type with no entry: noFileType unboxes a null and
		/// throws NullReferenceException.
		/// </summary>
		public static AdgSubTypes GetSubType(FileType ft) {
			return (AdgSubTypes)s_ftToSt[ft];
		}

	}

	#region Nested Elements
	internal class BaseFilesElement : FileDefNamespace {
		public const string ElemName = "baseFiles";
		public BaseFilesElement()
			: base(ElemName) { }
	}

	internal class BaseElement : FileDefNamespace {
		public const string ElemName = "baseFile";
		public const string NameAtt = "name";
		public const string ObjidAtt = "objectID";
		public const string FmtidAtt = "formatID";

		public BaseElement()
			: base(ElemName) { }
	}

	internal class RunTableElement : FileDefNamespace {
		public const string ElemName = "runTable";
		public RunTableElement()
			: base(ElemName) { }
	}

	internal class DefTableElement : FileDefNamespace {
		public const string ElemName = "defTable";
		public DefTableElement()
			: base(ElemName) { }
	}

	internal class DefRecordElement : FileDefNamespace {
		public const string ElemName = "def";
		public const string NmAtt = "name";
		public const string DtAtt = "data";
		public DefRecordElement()
			: base(ElemName) { }
	}

	#endregion
	#endregion

	#region Base Objects Namespace
	internal class BaseObjectsNamespace : SchemaElementName {
		public const string NSpace = "http://schema.cyrivo.com/DataGate/BaseObjects";
		public BaseObjectsNamespace(string element)
			: base(element, NSpace) { }
	}
	#region BaseObject Elements

	internal class BaseObjectsElement : BaseObjectsNamespace {
		public const string ElemName = "baseObjects";
		public BaseObjectsElement()
			: base(ElemName) { }
	}

	internal class BaseObjectElement : BaseObjectsNamespace {
		public const string ElemName = "baseObject";
		public const string NmAtt = "name";
		public BaseObjectElement()
			: base(ElemName) { }
	}
	#endregion
	#endregion
	#region FileCreateAttributes Namespace

	/// <summary>
	/// Declares its own namespace and derives straight from SchemaElementName, as
	/// VersionInfoElement does.
	/// </summary>
	internal class FileCreateAttrElement : SchemaElementName {
		public const string ElemName = "fileCreateAttr";
		public const string NSpace = "http://schema.cyrivo.com/DataGate/FileCreateAttr";

		public const string MmAtt = "maxMembers";
		public const string RudAtt = "reuseDeleted";
		public const string AruAtt = "allowRecordUpdate";
		public const string ArdAtt = "allowRecordDelete";
		public const string CflAtt = "checkFormatLevels";
		public const string StAtt = "shareType";
		public const string WffAtt = "waitForFile";
		public const string WfeAtt = "waitForEOF";
		public const string WfrAtt = "waitForRecord";
		public const string DraAtt = "deletedRatioAllowed";

		/// <summary>
		/// shareType attribute values, each paired with a ShareTypes value in the two tables below.
		/// </summary>
		public const string StExcl = "exclusive";
		public const string StExRead = "exclusiveRead";
		public const string StShNoUpd = "shareNoUpdate";
		public const string StShRead = "shareRead";
		public const string StShUpd = "shareUpdate";

		readonly static System.Collections.Hashtable s_stToAtt = new System.Collections.Hashtable(5) {
			{ShareTypes.Exclusive,	StExcl},
			{ShareTypes.ExclusiveRead,	StExRead},
			{ShareTypes.ShareNoUpdate,	StShNoUpd},
			{ShareTypes.ShareRead,	StShRead},
			{ShareTypes.ShareUpdate,	StShUpd}
		};

		readonly static System.Collections.Hashtable s_attToSt = new System.Collections.Hashtable(5) {
			{StExcl,		ShareTypes.Exclusive},
			{StExRead,		ShareTypes.ExclusiveRead},
			{StShNoUpd,	ShareTypes.ShareNoUpdate},
			{StShRead,	ShareTypes.ShareRead},
			{StShUpd,		ShareTypes.ShareUpdate}
		};

		public FileCreateAttrElement()
			: base(ElemName, NSpace) { }
		/// <summary>
		/// Clamps the number into 0..4 before casting it, so 7 is looked up as 4 and -3 as 0. The
		/// result is null if the cast value is not one of the five table keys.
		/// </summary>
		public static string GetShareType(int st) {
			st = Math.Min(4, st);
			st = Math.Max(0, st);
			return (string)s_stToAtt[(ShareTypes)st];
		}
		/// <summary>
		/// Text that is unknown or cased differently unboxes a null and throws
		/// NullReferenceException.
		/// </summary>
		public static ShareTypes GetShareType(string st) {
			return (ShareTypes)s_attToSt[st];
		}
		/// <summary>
		/// Clamps to a percentage: 150 gives 100, -5 gives 0, and 40 stays 40.
		/// </summary>
		public static int NormalizeDeletedRatio(int delratio) {
			delratio = Math.Min(100, delratio);
			delratio = Math.Max(0, delratio);
			return delratio;
		}
		/// <summary>
		/// Clamps to 0..0xFFFF, the range of an unsigned 16-bit value: 70000 gives 65535 and -1
		/// gives 0.
		/// </summary>
		public static int NormalizeWaitTime(int wait) {
			wait = Math.Min(0xFFFF, wait);
			wait = Math.Max(0, wait);
			return wait;
		}
	}
	#endregion
	#region VersionInfo Namespace

	internal class VersionInfoElement : SchemaElementName {
		public const string NSpace = "http://schema.cyrivo.com/Version";
		public const string ElemName = "versionInfo";
		public const string VerAtt = "version";
		public const string RelAtt = "release";
		public const string ModAtt = "modification";
		public const string UpdAtt = "update";
		public VersionInfoElement()
			: base(ElemName, NSpace) { }
	}

	#endregion
	#region JoinRef Namespace

	internal class JoinRefNamespace : SchemaElementName {
		public const string NSpace = "http://schema.cyrivo.com/DataGate/JoinRef";
		public JoinRefNamespace(string element)
			: base(element, NSpace) { }
	}
	#region JoinRef Elements

	internal class SelFieldElement : JoinRefNamespace {
		public const string ElemName = "selField";
		public const string NmAtt = "name";
		public const string SecAtt = "secondary";
		public SelFieldElement()
			: base(ElemName) { }
	}

	internal class DupFieldElement : JoinRefNamespace {
		public const string ElemName = "dupField";
		public const string NmAtt = "name";
		public DupFieldElement()
			: base(ElemName) { }
	}

	internal class SelectorElement : JoinRefNamespace {
		public const string ElemName = "selector";
		public const string FiAtt = "fileIndex";
		public SelectorElement()
			: base(ElemName) { }
	}

	internal class SelectorsElement : JoinRefNamespace {
		public const string ElemName = "selectors";
		public SelectorsElement()
			: base(ElemName) { }
	}
	#endregion
	#endregion
	#region DGO Elements

	/// <summary>
	/// Names a top-level DataGate object document. Besides the element name and namespace it
	/// carries an XSD file name, exposed read-only through SchemaLoc.
	/// </summary>
	internal class AdgObjectElement : SchemaElementName {
		public const string DgNSpace = "http://schema.cyrivo.com/DataGate/DataGateObject";
		public AdgObjectElement(string elemName, string ns, string schemaLoc)
			: base(elemName, ns) {
			m_schemaLoc = schemaLoc;
		}
		readonly string m_schemaLoc;
		public string SchemaLoc	{	get	{	return m_schemaLoc;	}	}
	}

	internal class DataAreaElement : AdgObjectElement {
		public const string ElemName = "dataarea";
		public const string NSpace = "http://schema.cyrivo.com/DataGate/DataArea";
		/// <summary>
		/// One shared instance, created when the class is first used; each subclass below follows
		/// the same pattern.
		/// </summary>
		public static DataAreaElement Default { get; } = new DataAreaElement();
		public DataAreaElement()
			: base(ElemName, NSpace, "DataArea.xsd") { }
	}
	internal class MbrObjectElement : AdgObjectElement {
		public const string ElemName = "member";
		public const string NSpace = "http://schema.cyrivo.com/DataGate/Member";
		public static MbrObjectElement Default { get; } = new MbrObjectElement();
		public MbrObjectElement()
			: base(ElemName, NSpace, "Member.xsd") { }
	}

	internal class FileObjectElement : AdgObjectElement {
		public const string ElemName = "file";
		public const string NSpace = "http://schema.cyrivo.com/DataGate/File";
		public static FileObjectElement Default { get; } = new FileObjectElement();
		public FileObjectElement()
			: base(ElemName, NSpace, "File.xsd") { }
	}

	internal class DirObjectElement : AdgObjectElement {
		public const string ElemName = "directory";
		public const string NSpace = "http://schema.cyrivo.com/DataGate/Directory";
		public static DirObjectElement Default { get; } = new DirObjectElement();
		public DirObjectElement()
			: base(ElemName, NSpace, "Directory.xsd") { }
	}

	internal class PrintCreateAttrElement : AdgObjectElement {
		public const string ElemName = "printCreateAttr";
		public const string NSpace = "http://schema.cyrivo.com/DataGate/PrintCreateAttr";
		public static PrintCreateAttrElement Default { get; } = new PrintCreateAttrElement();
		public PrintCreateAttrElement()
			: base(ElemName, NSpace, "FileCreateAttr.xsd") { }
	}
	#endregion
}
