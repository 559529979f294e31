/*
 * Gives each request kind a fixed integer. Members from 0 to 165 sit in topic blocks, and from 166
 * on they are appended one by one. The values run without gaps or repeats from Shutdown at 0 to
 * RequestNegotiateStreamAuth at 193, so LastMessage takes 194 by implicit numbering. Every member
 * except LastMessage has an explicit value, so adding a member elsewhere does not shift the
 * others. A new member must go before LastMessage with the next free number so that LastMessage
 * keeps counting the identifiers.
 */
using System.IO;
using System.Threading;

namespace CYRIVO.DataGate.DataLink {
    /// <summary>
    /// The underlying type is int and there is no Flags attribute, so each value names a single
    /// request. A cast from any int yields a MsgID even outside 0 to 193, so LastMessage is the
    /// bound to test against.
    /// </summary>
    enum MsgID
    {
        /// <summary>
        /// Shutdown is 0, which is also default(MsgID), so an unset MsgID field or a new array
        /// element reads as Shutdown.
        /// </summary>
        Shutdown                   = 0,

                               // Database operations
        ChangeDatabase             = 1,
        CloseDatabase              = 2,
        CreateDatabase             = 3,
        EnumDatabases              = 4,
        LabelDatabase              = 5,
        OpenDatabase               = 6,
        MoveDatabase               = 7,
        RemoveDatabase             = 8,
        UnlabelDatabase            = 9,

                               // Data area operations
        ChangeDataArea             = 10,
        CloseDataArea              = 11,
        OpenDataArea               = 12,
        ReadDataArea               = 13,

                               // Data queue operations
        CloseDataQueue             = 14,
        OpenDataQueue              = 15,
        ReceiveDataQueue           = 16,
        SendDataQueue              = 17,

                               // Dependent list operations
        CloseDependentList         = 18,
        GetNextDependent           = 19,
        OpenDependentList          = 20,

                               // Directory operations
        CloseDirectory             = 21,
        EnumDirectoryObjects       = 22,
        OpenDirectory              = 23,
        ReadDirectory              = 24,
        /// <summary>
        /// The Ex members are separate identifiers beside the plain ones: ReadDirectory is 24 and
        /// ReadDirectoryEx 25, AddRecord 27 and AddRecordEx 28, and ReadSeq 44 and ReadSeqEx 45.
        /// </summary>
        ReadDirectoryEx            = 25,

                               // File operations
        AddDeleted                 = 26,
        AddRecord                  = 27,
        AddRecordEx                = 28,
        ChangeCurrent              = 29,
        CloseFile                  = 30,
        DeleteAllRecords           = 31,
        DeleteCurrent              = 32,
        DeleteKeyBuf               = 33,
        DeleteRRN                  = 34,
        GetAccessFeedback          = 35,
        GetFileLength              = 36,
        GetKeyBuf                  = 37,
        GetRecordCount             = 38,
        GetRunUserData             = 39,
        GetRunUserDataIDs          = 40,
        OpenFile                   = 41,
        ReadRandKeyBuf             = 42,
        ReadRandRRN                = 43,
        ReadSeq                    = 44,
        ReadSeqEx                  = 45,
        ReadSeqPartKey             = 46,
        ReleaseCurrent             = 47,
        ResetFormat                = 48,
        ReuseRRN                   = 49,
        SeekKeyBuf                 = 50,
        SeekRRN                    = 51,
        SyncFile                   = 52,

                               // Stream operations
        OpenStream                 = 53,
        OpenStreamer               = 54,
        ReadStream                 = 55,
        SeekStream                 = 56,
        TellStream                 = 57,
        TruncateStream             = 58,
        WriteStream                = 59,

                               // System operations
        EnumArchive                = 60,
        RestoreObjects             = 61,
        SaveObjects                = 62,

                               // Creation operations
        CopyDataArea               = 63,
        CreateDataArea             = 64,
        CopyDataQueue              = 65,
        ClearDataQueue             = 66,
        CreateDataQueue            = 67,
        CreateDataQueueFlat        = 68,
        GetDataQueueAttr           = 69,
        AttachDirectory            = 70,
        CreateDirectory            = 71,
        CreateDirectoryTreeBranch  = 72,
        GetDirectoryAttr           = 73,

        /// <summary>
        /// No block comment heads this group; CheckFile through ResetPrintCreateAttr take 74 to 86,
        /// directly after the data queue and directory identifiers.
        /// </summary>
        CheckFile                  = 74,
        CopyFile                   = 75,
        CreateLogicalFile          = 76,
        CreateLogicalFileModel     = 77,
        CreatePhysicalFile         = 78,
        CreatePhysicalFileFlat     = 79,
        CreatePrintFile            = 80,
        CreateStreamerFile         = 81,
        FixFile                    = 82,
        GetFileCreateAttr          = 83,
        GetPrintCreateAttr         = 84,
        ResetFileCreateAttr        = 85,
        ResetPrintCreateAttr       = 86,

        /// <summary>
        /// The object-level identifiers DuplicateObject through SetObjectText take 87 to 98 in one
        /// run.
        /// </summary>
        DuplicateObject            = 87,
        GetObjectAttrEx            = 88,
        GetObjectBases             = 89,
        GetObjectCount             = 90,
        GetObjectText              = 91,
        GetPathNames               = 92,
        LockObject                 = 93,
        MoveObject                 = 94,
        ReleaseObject              = 95,
        RemoveObject               = 96,
        RenameObject               = 97,
        SetObjectText              = 98,

        AddLogicalMember           = 99,
        AddPhysicalMember          = 100,
        GetFileMemberCount         = 101,
        GetFileMemberNames         = 102,
        GetMemberAttr              = 103,
        HasAccessPath              = 104,
        SetMemberExtension         = 105,
        AddStreamerMember          = 106,
        CreateStream               = 107,
        RemoveStream               = 108,

        /// <summary>
        /// The Def identifiers are distinct from the plain ones: OpenFileDef is 112 while OpenFile
        /// is 41, and CloseFileDef is 109 while CloseFile is 30.
        /// </summary>
        CloseFileDef               = 109,
        GetDataAreaDef             = 110,
        OpenDataQueueDef           = 111,
        OpenFileDef                = 112,

        /// <summary>
        /// CallRemotePgm is 113; its Ex form is not placed here but appended later as 175.
        /// </summary>
        CallRemotePgm              = 113,
        ClearMember                = 114,
        CopyData                   = 115,
        ExportTextFile             = 116,
        GetCommandErrors           = 117,
        ImportTextFile             = 118,
        InitMember                 = 119,
        ReadSeqEqual               = 120,

                               // Security operations
        AcceptSecurityContext      = 121,
        /// <summary>
        /// Ping (122) and QueryDatabase (123) follow AcceptSecurityContext in the same numbered
        /// run; a block comment does not bound which values belong to a topic, the numbers alone
        /// identify a request.
        /// </summary>
        Ping                       = 122,
        QueryDatabase              = 123,

        GetLastNewObjectName       = 124,
        ChangeObjectGroup          = 125,
        ChangeObjectOwner          = 126,

        GetObjectAuthority         = 127,
        GrantObjectAuthority       = 128,
        RevokeObjectAuthority      = 129,
        SetObjectAuthorities       = 130,
        SecureDatabase             = 131,
        dgNS_UnsecureDatabase      = 132,

                               // Transaction operations
        Commit                     = 133,
        Rollback                   = 134,

                               // User management operations
        GetUMI                     = 135,
        InstallLCMR                = 136,
        RepairCatalog              = 137,
        RepairDatabaseFiles        = 138,

                               // QueryDefinition operations
        OpenSimpleQueryFile        = 139,
        OpenQueryFile              = 140,

                               // Libl operations
        AddLiblEntry               = 141,
        ChangeCurrentDirectory     = 142,
        ChangeLibl                 = 143,
        GetCurrentDirectory        = 144,
        GetFullLibl                = 145,
        GetLibl                    = 146,
        GetSystemLibl              = 147,
        GetUserLibl                = 148,
        RemoveLiblEntry            = 149,
        SetSystemLibl              = 150,
        SetUserLibl                = 151,

                               // Monitor operations
        EndClient                  = 152,
        EnumClients                = 153,
        EnumClientFiles            = 154,
        EnumClientLocks            = 155,
        EnumClientRecords          = 156,
        EnumLocks                  = 157,
        EnumObjectLocks            = 158,
        EnumOpenFiles              = 159,
        EnumFileLocks              = 160,
        GetClientLibl              = 161,
        GetClientAttr              = 162,
        GetCurrentUserCount        = 163,
        EnumUsers                  = 164,
        EnumOpenDatabases          = 165,

        /// <summary>
        /// From ChangeRRN on there are no group comments: each identifier takes the next number in
        /// turn, mixing record, journal, range, print and transaction requests, so earlier values
        /// never move.
        /// </summary>
        ChangeRRN                         = 166,
        ReleaseRRN                        = 167,
        ChangeJournalPath                 = 168,
        EndJournaling                     = 169,
        StartJournaling                   = 170,
        ReadSeqSkip                       = 171,
        SeekBookmark                      = 172,
        GetFileAttr                       = 173,
        /// <summary>
        /// OpenFileNoAttr (174) is an identifier of its own, apart from both OpenFile (41) and
        /// OpenFileDef (112).
        /// </summary>
        OpenFileNoAttr                    = 174,
        CallRemotePgmEx                   = 175,
        ReadRange                         = 176,
        ReadRangeOneRecord                = 177,
        SeekRange                         = 178,
        DeleteRange                       = 179,
        AddRecordArray                    = 180,
        InstallLCMREx                     = 181,
        GetUMIEx                          = 182,
        CreateNetPrintFile                = 183,
        /// <summary>
        /// GetPrintCreateAttr2 and ResetPrintCreateAttr2 (184, 185) stand beside the earlier
        /// GetPrintCreateAttr and ResetPrintCreateAttr (84, 86); both pairs remain defined.
        /// </summary>
        GetPrintCreateAttr2               = 184,
        ResetPrintCreateAttr2             = 185,
        /// <summary>
        /// StartTransaction (186) and EndTransaction (187) are numbered well away from Commit (133)
        /// and Rollback (134), which sit in the transaction block.
        /// </summary>
        StartTransaction                  = 186,
        EndTransaction                    = 187,
        ResetConnection                   = 188,
        HasObjectLock                     = 189,
        NameOnServer                      = 190,
        ResolvePathName                   = 191,
        CheckKeyBuf                       = 192,
        /// <summary>
        /// At 193, this is the highest explicit value.
        /// </summary>
        RequestNegotiateStreamAuth        = 193,
        /// <summary>
        /// LastMessage has no explicit value, so it takes 194, one past the member above. That
        /// equals the count of identifiers from 0 to 193, so it can serve as an exclusive upper
        /// bound or an array length, and it changes only if a member is added above it.
        /// </summary>
        LastMessage
    }
}
