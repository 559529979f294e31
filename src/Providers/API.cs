/*
 * Declares the contracts a data provider meets. A source provider opens a connection from a source
 * profile and creates file data handles through MakeFileDataProvider; those handles read, add,
 * change, delete, seek and lock records of one open file member. Credentials, a data protector and
 * a key-value persister go with source profiles, whose Externalize and Materialize each take both
 * a persister and a protector. A delegate and an interface carry 5250 data stream exchanges, and
 * flag enums record which print attributes are given, how a transaction restarts and how a source
 * opens.
 */
using System;
using System.Text;
using System.Collections;
using System.Data.Common;
using System.IO;
using System.Xml;
using System.Threading;

using CYRIVO.Runtime;
using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.Client;
using CYRIVO.DataGate.DataLink;

namespace CYRIVO.DataGate.Providers
{
	public enum CredentialType
	{
		None,
		UserPassword
	};

	/// <summary>
	/// Requires cloning and typed equality, so a credential can be copied and two credentials
	/// compared through Equals(IDataGateCredential); CredentialType tells which kind it holds.
	/// </summary>
	public interface IDataGateCredential : ICloneable, IEquatable<IDataGateCredential>
	{
		CredentialType CredentialType { get; }
	}

	public interface IDataProtector
	{
		/// <summary>
		/// Both methods take an offset and a count, so a slice of a larger buffer can be passed
		/// without first copying it out.
		/// </summary>
		byte[] ProtectData(byte[] unprotectedData, int offset, int count);
		byte[] UnprotectData(byte[] protectedData, int offset, int count);
	}

	interface IPersistentSourceProfile
	{
		void Externalize(ISourceProfilePersister per, IDataProtector protector);
		void Materialize(ISourceProfilePersister per, IDataProtector protector);
	}

	interface ISourceProfilePersister : IPersister
	{
		bool IsStarPubImplied { get; }
		string GetDbName();
	}

	interface IPersister
	{
		object GetValue(string valName, object defaultVal);
		void SetValue(string valName, object valObj);

		bool SupportsValue(string valNam);
		bool HasValue(string valNam);

		bool IsValid { get; }
	}

	/// <summary>
	/// Has the same signature as IExchange5250.Exchange5250DS, so that method can be passed as this
	/// delegate. aInDs is passed by ref, so the callee may replace the caller's array, and
	/// InDsLength is given separately, so the array can be longer than the data it carries.
	/// </summary>
	public delegate void Exchange5250DS(int iBegin, ref byte[] aInDs, int InDsLength, out byte[] aOutDs, out int OutDsLength, out byte TelnetFlags);

	public interface IExchange5250
	{
		void Exchange5250DS(int iBegin, ref byte[] aInDs, int InDsLength, out byte[] aOutDs, out int OutDsLength, out byte TelnetFlags);
		void GetDeviceInfo(out string deviceSN, out string deviceClient, out string deviceServer);
		void CompleteOpen(int peerAltCodePageID);
	}

	/// <summary>
	/// PrinterName sets the sign bit through an unchecked cast, making it int.MinValue, so any
	/// value with it set is negative: test bits with (value &amp; flag) != 0, not &gt; 0. The
	/// margins use the next two high bits and the rest use low bits 0x1 to 0x2000; for example,
	/// Orientation | Copies is 0x21.
	/// </summary>
	[Flags]
	enum PrintDeviceAttrGiven
	{
		PrinterName = unchecked((int)0x80000000),
		Orientation = 0x00000001,
		PaperSize = 0x00000002,
		PaperLength = 0x00000004,
		PaperWidth = 0x00000008,
		Scale = 0x00000010,
		Copies = 0x00000020,
		DefaultSource = 0x00000040,
		PrintQuality = 0x00000080,
		Color = 0x00000100,
		Duplex = 0x00000200,
		YResolution = 0x00000400,
		TTOption = 0x00000800,
		FormName = 0x00001000,
		Collate = 0x00002000,
		LeftMargin = 0x40000000,
		TopMargin = 0x20000000,
	};

	interface IFileData : IDisposable
	{
		void ResetDevAttr(PrintDevAttr attr);
		void Open(string filePath, string memberName, AccessMode mode, FileOpenAttr openAttr, IFileObject fileAttr,
				  string queryFile, string query, string[] queryKeys, KeyUsages[] queryKeyUsages,
				  AdgDataSet ds);

		void Open(string filePath, string memberName, AccessMode mode, FileOpenAttr openAttr, IFileObject fileAttr);
		void Close();

		FileAttr CurrentFileAttr { get; }

		bool EOF { get; }
		void AddRecord(AdgDataSet ds);
		void AddRecord(XmlReader xr, AdgDataSet ds);
		void AddRecord(AdgDataSet ds, char[] appIndicators);
		void ChangeCurrent(AdgDataSet ds);
		void ChangeRRN(AdgDataSet ds, int RRN);
		void CheckKey(AdgKeyTable keyTable);
		void DeleteAllRecords();
		void DeleteCurrent();
		void DeleteKey(AdgKeyTable keyTable);
		/// <summary>
		/// Each end of the range pairs a key table with its own RangeFirst or RangeLast value.
		/// </summary>
		void DeleteRange(AdgKeyTable firstKey, RangeFirst rangeFirst, AdgKeyTable lastKey, RangeLast rangeLast);
		void DeleteRRN(int RRN);
		void ForceEOD(string memberName, FileOpenAttr openAttr);
		void ReadRandomKey(AdgDataSet ds, ReadRandomMode mode, LockRequest lr, AdgKeyTable keyTable);
		void ReadRandomRRN(AdgDataSet ds, ReadRandomMode mode, LockRequest lr, int RRN);
		void ReadRange(AdgDataSet ds, RangeMode mode, LockRequest lr, AdgKeyTable firstKey, RangeFirst rangeFirst, AdgKeyTable lastKey, RangeLast rangeLast);
		void ReadSequential(XmlWriter xw, AdgDataSet ds, ReadSequentialMode mode, LockRequest lr);
		void ReadSequential(AdgDataSet ds, ReadSequentialMode mode, LockRequest lr);
		void ReadSequentialEqual(AdgDataSet ds, ReadEqualMode mode, LockRequest lr, AdgKeyTable keyTable);
		void ReleaseCurrent();
		void ReleaseRRN(LockRequest lr, int RRN);
		void ReuseRRN(AdgDataSet ds, int RRN);
		void SeekKey(SeekMode mode, AdgKeyTable keyTable);
		void SeekRange(RangeMode mode, AdgKeyTable firstKey, RangeFirst rangeFirst, AdgKeyTable lastKey, RangeLast rangeLast);
		void SeekRRN(SeekMode mode, int RRN);
		void ResetPrintAttr(string memberName, FileOpenAttr openAttr);
		bool ExactSeek { get; }
		string LibraryName { get; }
		string FileName { get; }
		string MemberName { get; }
		uint FileLength { get; }
		int RecordCount { get; }
		int RRN { get; }
		int CurrentFormatIndex { get; }
		int FormatRequested { get; }
		int FormatToUse { get; }
		string GetFormatName(int iFormat);
		void ResetFormat();
		void SetFormat(string Format);

		/// <summary>
		/// This is a non-generic Hashtable, so keys and values come back as object and need casts.
		/// </summary>
		Hashtable ExtendedResults { get; }
	}

	/// <summary>
	/// Marks a file data handle that writes its records in bulk (FileAdapter.IsBulkWriter).
	/// </summary>
	interface IBulkWriter : IFileData
	{
	}

	/// <summary>
	/// Adds a settable marshaller on top of every IFileData member.
	/// </summary>
	interface IDataLinkFileData : IFileData
	{
		Common.IMarshaller CurrentMarshaller { set; get; }
	}

	interface ISourceProvider : CYRIVO.DataGate.Common.ICancelerProvider, IDisposable
	{
		void Open(SourceProfile dbName, CancellationToken ct);
		/// <summary>
		/// This overload adds a 5250 exchange, an OpenAccessRpg callback, OpenOptions and an info
		/// string to the profile and token of the first overload.
		/// </summary>
		void Open(SourceProfile dbName, IExchange5250 exchange5250, OpenAccessRpg openAccessRpg, OpenOptions openOptions, string openInfo, CancellationToken ct);
		void PostOpenInit(AdgConnection cn);
		void Close();
		bool IsOpen { get; }
		SourceProfile SourceProfile { get; }
		string ServerUser { get; }
		void ChangeCurrentLibl(string[] newLibl);
		DatabaseAttributes DatabaseAttributes { get; }
		TimeSpan IdleTime { get; set; }
		bool ResetConnection();
		System.Text.Encoder Encoder { get; }
		System.Text.Decoder Decoder { get; }
		IChannelSecurity ChannelSecurity { get; }
		/// <summary>
		/// ds is passed by ref, so the provider may replace the caller's AdgDataSet with another
		/// instance.
		/// </summary>
		IFileData MakeFileDataProvider(IFileObject file, string memberName, AccessMode mode, FileOpenAttr openAttr, ref AdgDataSet ds);
		bool SupportsMultiMember { get; }
		void StartTransaction(TransactionLevel level, TransactionAttributes attr, string name, string options);
		void EndTransaction();
		void Commit(string transactionName);
		void Rollback();
		void SetCanceler(CancellationToken token);
		OpenOptions OpenOptions { get; }
	}

	/// <summary>
	/// As flags, both bits may be set: 3 combines RollbackAndRestart and CommitAndRestart, while
	/// None (0) sets neither.
	/// </summary>
	[Flags]
	enum TransactionAttributes
	{
		None = 0,
		RollbackAndRestart = 1,
		CommitAndRestart   = 2
	}

	/// <summary>
	/// Options combine bitwise: DoNotStartServer | ForceAllSessions is 5, and Default (0) sets
	/// none, so test each option with (value &amp; flag) != 0.
	/// </summary>
	[Flags]
	public enum OpenOptions
	{
		Default                  = 0,
		DoNotStartServer         = 1,
		StartServerIfUnlimited   = 2,
		ForceAllSessions         = 4
	}

	public interface IReadOnly
	{
		void MakeReadOnly();
		bool IsReadOnly { get; }
	}

	public interface ISimpleSerializer
	{
		void Serialize(Stream ostream);
		void Deserialize(Stream istream);
	}

	/// <summary>
	/// Each method takes one stream and returns another: MakeEncoder is given an output stream and
	/// MakeDecoder an input stream.
	/// </summary>
	public interface IStreamTransformerFactory
	{
		Stream MakeEncoder(Stream ostream);
		Stream MakeDecoder(Stream istream);
	}

	/// <summary>
	/// Values are addressed by a field name plus a property name and are passed as object;
	/// GetBoundType returns a Type for a field name.
	/// </summary>
	public interface IPrintProperties
	{
        object GetValue(string fieldName, string propName);
        void SetValue(string fieldName, string propName, object val);
        Type GetBoundType(string fieldName);
        object GetTypedObject(string fieldName);
	}

	/// <summary>
	/// Open takes only the data set; the file, member, access mode and open attributes are settable
	/// properties on the adapter rather than Open parameters.
	/// </summary>
	public interface IFileAdapter
	{
		string FileName { set; get; }
		string MemberName { set; get; }
		AccessMode AccessMode { set; get; }
		FileOpenAttr OpenAttributes { set; get; }
		void Open(AdgDataSet ds);
		void ReadSequentialEqual(AdgDataSet ds, ReadSequentialMode rm, LockRequest lr);
	}
}
