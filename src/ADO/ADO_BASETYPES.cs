using System;
using System.Diagnostics.CodeAnalysis;

using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.ADO
{
    //<TAG category="ADO-CORE-TYPES" tag="CONCURRENCY-CONTROL TYPE"/>
    [SuppressMessage("Microsoft.Naming", "CA1705:LongAcronymsShouldBePascalCased",
     Justification = "Reviewed.")]
    internal enum ConcurrencyControl
    {
        /// <summary>
        /// These are flag values. Each Acceptable value is its base option shifted left by 16, so a
        /// mask like 0x10000 can be moved down by 16 to get 0x0001.
        /// </summary>
        ReadOnly = 0x0001,
        ScrollLocks = 0x0002,
        Optimistic = 0x0004,

        AllowDirect = 0x2000,
        UpdateInPlace = 0x4000,
        CheckAcceptedOpts = 0x8000,
        ReadOnlyAcceptable = 0x10000,
        ScrollLocksAcceptable = 0x20000,
        OptimisticAcceptable = 0x40000,
    }

    //<TAG category="ADO-CORE-TYPES" tag="CURSOR-OPERATIONS TYPE"/>
    internal enum CursorFunction
    {
        /// <summary>
        /// Distinct powers of two, so operations can be combined into one mask.
        /// </summary>
        Update = 1,
        Delete = 2,
        Insert = 4,
        Refresh = 8,
        Lock = 16,
        SetPosition = 32,
        Absolute = 64,
    }

    //<TAG category="ADO-CORE-TYPES" tag="FETCH-BLOCK-POSITION TYPE">
    internal enum FetchBlockPosition
    {
        Top = 0,
        OnRow = 1,
        Bottom = 2,
    }

    // <TAG category="ADO-CORE-TYPES" tag="FETCH-TYPE TYPE">
    internal enum FetchType
    {
        /// <summary>
        /// Flag values. 64 is skipped, so Relative is 32 and Refresh is 128.
        /// </summary>
        First = 1,
        Next = 2,
        Prev = 4,
        Last = 8,
        Absolute = 16,
        Relative = 32,
        Refresh = 128,
        Info = 256,
        PrevNoAdjust = 512,
        SkipUpdateConcurrency = 1024,
    }

    //<TAG category="ADO-CORE-TYPES" tag="GENERICREAD-MODES-BITS TYPE">
    internal enum GenericReadModesBits
    {
        /// <summary>
        /// The low four bits (Operation, 15) hold the operation code, and Seekable and WithKey live
        /// inside them. FullOp adds bit 16 as well.
        /// </summary>
        Seekable = 4,
        WithKey = 8,
        Operation = 15,         // First four bits
        FullOp = 31,            // Includes Seekable and WithKey bits;
        SetEOF = 32
    }

    internal struct FieldsQueryRow
    {
        public System.Data.DataRow Row;
        public int Ordinal;
    }

    //<TAG category="ADO-CORE-TYPES" tag="ScrollOption TYPE">
    [SuppressMessage("Microsoft.Naming", "CA1712:DoNotPrefixEnumValuesWithTypeName",
     Justification = "Reviewed.")]
    internal enum ScrollOption
    {
        /// <summary>
        /// The low bits choose the scroll type and the high bits are options. Each Acceptable value
        /// is its base type shifted left by 16.
        /// </summary>
        KeySet = 0x0001,
        Dynamic = 0x0002,
        ForwardOnly = 0x0004,
        Static = 0x0008,
        FastForward = 0x0010,
        ParameterizedStmt = 0x1000,
        AutoFetch = 0x2000,
        AutoClose = 0x4000,
        CheckAcceptedTypes = 0x8000,
        KeySetAcceptable = 0x10000,
        DynamicAcceptable = 0x20000,
        ForwardOnlyAcceptable = 0x40000,
        StaticAcceptable = 0x80000,
        FastForwardAcceptable = 0x100000,
    }

    //<TAG category="ADO-CORE-TYPES" tag="SEQUENTIAL-MOVE-DIR TYPE">
    [SuppressMessage("Microsoft.Naming", "CA1028:EnumStorageShouldBeInt32",
     Justification = "Reviewed.")]
    internal enum SequentialMoveDir
    {
        /// <summary>
        /// The values are used as a signed step: +1, 0 or -1.
        /// </summary>
        Forward = 1,
        Static = 0,
        Backward = -1
    }

    internal interface ISqlColumnData : IColumnData
    {
        Func<System.Data.SqlClient.SqlDataReader, object> Reader { get; }
        Func<object, object> DgToSqlValue { get; }
        SqlColAttr ColumnAttributes { get; }
    }

    internal interface ISqlDatabaseObject
    {
        string DatabaseName { get; }
        string OwnerName { get; }
        string ObjectName { get; }
        CYRIVO.DataGate.Client.AdgConnection Connection { get; }
        System.Data.SqlClient.SqlConnection SqlSession { get; }
    }

    //<TAG category="ADO-CORE-TYPES" tag="SQL-CURSOR-CLOSE-REASON TYPE">
    internal enum SqlCursorCloseReason
    {
        Normal,
        ForSeekRecord,
        ForSeekRange
    }

    /// <summary>
    /// These values start above 256, so they never collide with the standard SqlDbType values they
    /// are stored next to.
    /// </summary>
    internal enum SqlDbType_Extended
    {
        // To make sure we do not override previously declared 
        // SqlDbType_____ values, all extended SqlDbType_ enum values
        // start at 256
        _First = 256,

        /// <summary>
        /// This is the only extended value so far. _First and _Last bound the range for range
        /// checks.
        /// </summary>
        Numeric = 257 , // New value to go with System.Data.SqlDbType.DECIMAL for new ADO.Net

        _Last = 258
    };

    [SuppressMessage("Microsoft.Naming", "CA1717:OnlyFlagsEnumsShouldHavePluralNames",
     Justification = "Enumeration implements PlatformSQL types..")]
    [SuppressMessage("Microsoft.Usage", "CA2217:DoNotMarkEnumsWithFlags",
     Justification = "Reviewed.")]
    internal enum SqlMemberMode
    {
        /// <summary>
        /// Unknown is 0 and the rest number up from 2, so OldSingleMember is 3 and MultiMember is
        /// 4.
        /// </summary>
        Unknown,
        SingleMember = 2,
        OldSingleMember,
        MultiMember
    }

    /// <summary>System Value Id. Defines the system values ADO.NET makes available to user programs.
    /// </summary>
    internal enum SysValId
    {
        // Key set names must remain the same (they are et in database
        // as SQL_KEY for the short names here). To add new key sets,
        // simply add entries
        
        None = 0, 
        /// <summary>
        /// These numbers follow declaration order from None = 0. New entries go just before __Last,
        /// which stays the count.
        /// </summary>
        SysLibl,
        UsrLibl, 
        QTempLib,
        Multimember, 
        ColCollation,
        DssLibl,
        HashtagPrefixSub,
        __Last
    };

    //<TAG tag="SqlFileDef" category="ADO-CORE-TYPES-INTERFACE">
    internal interface ISqlFileDef
    {
        void Extract(SqlFileObject file, ISqlFileDef parent);
    }

    //<TAG tag="SqlObjectDef" category="ADO-CORE-TYPES-INTERFACE">
    internal interface ISqlObjectName : ISqlDatabaseObject
    {
        SqlMemberMode MemberMode { get; }
        string SqlName { get; }
        string GetSchemaObjectName(bool bracketed); //[MbrSchema].[MbrName]
        string OwnerNameOrDbo { get; } //[IF Owner="" THEN "dbo"]
        bool IsInQtemp { get; } //Check if library name is QTEMP
        bool IsFieldRefFile { get; } //Check if Logical file has all keys like * *N
    }
}
