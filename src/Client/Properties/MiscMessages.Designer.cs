namespace CYRIVO.DataGate.Client.Properties {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class MiscMessages {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal MiscMessages() {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if ((resourceMan == null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("CYRIVO.DataGate.Client.QSys.src.Properties.MiscMessages", typeof(MiscMessages).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string AdgConnection_DatabaseAlreadyOpen {
            get {
                return ResourceManager.GetString("AdgConnection_DatabaseAlreadyOpen", resourceCulture);
            }
        }
        
        internal static string AdgConnection_DatabaseNotOpen {
            get {
                return ResourceManager.GetString("AdgConnection_DatabaseNotOpen", resourceCulture);
            }
        }
        
        internal static string AdgConnection_ShadowSourceProfileFailure {
            get {
                return ResourceManager.GetString("AdgConnection_ShadowSourceProfileFailure", resourceCulture);
            }
        }
        
        internal static string AdgKeyUtils_CompareDeletedRow {
            get {
                return ResourceManager.GetString("AdgKeyUtils_CompareDeletedRow", resourceCulture);
            }
        }
        
        internal static string AdgObject_ValidationError {
            get {
                return ResourceManager.GetString("AdgObject_ValidationError", resourceCulture);
            }
        }
        
        internal static string As400Program_CnxDisposed {
            get {
                return ResourceManager.GetString("As400Program_CnxDisposed", resourceCulture);
            }
        }
        
        internal static string As400Program_DupParmName {
            get {
                return ResourceManager.GetString("As400Program_DupParmName", resourceCulture);
            }
        }
        
        internal static string As400Program_NoCnx {
            get {
                return ResourceManager.GetString("As400Program_NoCnx", resourceCulture);
            }
        }
        
        internal static string As400Program_ParmNotFound {
            get {
                return ResourceManager.GetString("As400Program_ParmNotFound", resourceCulture);
            }
        }
        
        internal static string As400Program_ProgElemExpected {
            get {
                return ResourceManager.GetString("As400Program_ProgElemExpected", resourceCulture);
            }
        }
        
        internal static string As400Program_ProgramPathInvalid {
            get {
                return ResourceManager.GetString("As400Program_ProgramPathInvalid", resourceCulture);
            }
        }
        
        internal static string As400Program_StructParm {
            get {
                return ResourceManager.GetString("As400Program_StructParm", resourceCulture);
            }
        }
        
        internal static string As400Program_WriteStateNotStart {
            get {
                return ResourceManager.GetString("As400Program_WriteStateNotStart", resourceCulture);
            }
        }
        
        internal static string BlockDataLink_UpreparedBuffer {
            get {
                return ResourceManager.GetString("BlockDataLink_UpreparedBuffer", resourceCulture);
            }
        }
        
        internal static string ChannelOutputStream_NotPreparedExc {
            get {
                return ResourceManager.GetString("ChannelOutputStream_NotPreparedExc", resourceCulture);
            }
        }
        
        internal static string ClientMonitor_Kill_DelayLessThanZero {
            get {
                return ResourceManager.GetString("ClientMonitor_Kill_DelayLessThanZero", resourceCulture);
            }
        }
        
        internal static string ClientSecurity_ContextError {
            get {
                return ResourceManager.GetString("ClientSecurity_ContextError", resourceCulture);
            }
        }
        
        internal static string ColumnConverters_ReaderUnavailable {
            get {
                return ResourceManager.GetString("ColumnConverters_ReaderUnavailable", resourceCulture);
            }
        }
        
        internal static string CopyFromImportFile_ExpectCloseQuote {
            get {
                return ResourceManager.GetString("CopyFromImportFile_ExpectCloseQuote", resourceCulture);
            }
        }
        
        internal static string DataAreaHelper_ImportFail {
            get {
                return ResourceManager.GetString("DataAreaHelper_ImportFail", resourceCulture);
            }
        }
        
        internal static string DataAreaHelper_ParmCollision {
            get {
                return ResourceManager.GetString("DataAreaHelper_ParmCollision", resourceCulture);
            }
        }
        
        internal static string DataAreaHelper_ParmNotFound {
            get {
                return ResourceManager.GetString("DataAreaHelper_ParmNotFound", resourceCulture);
            }
        }
        
        internal static string DataAreaHelper_StructNotExpected {
            get {
                return ResourceManager.GetString("DataAreaHelper_StructNotExpected", resourceCulture);
            }
        }
        
        internal static string DatabaseName_ConfigTypeNotFound {
            get {
                return ResourceManager.GetString("DatabaseName_ConfigTypeNotFound", resourceCulture);
            }
        }
        
        internal static string DatabaseName_NoNamesForExport {
            get {
                return ResourceManager.GetString("DatabaseName_NoNamesForExport", resourceCulture);
            }
        }
        
        internal static string DatabaseName_NoRegistry {
            get {
                return ResourceManager.GetString("DatabaseName_NoRegistry", resourceCulture);
            }
        }
        
        internal static string DgDateTimeConverter_DttExpected {
            get {
                return ResourceManager.GetString("DgDateTimeConverter_DttExpected", resourceCulture);
            }
        }
        
        internal static string DgSHA_NotInitialized {
            get {
                return ResourceManager.GetString("DgSHA_NotInitialized", resourceCulture);
            }
        }
        
        internal static string DirectoryHelper_NotDir {
            get {
                return ResourceManager.GetString("DirectoryHelper_NotDir", resourceCulture);
            }
        }
        
        internal static string DotNetProg_KeyNotInt {
            get {
                return ResourceManager.GetString("DotNetProg_KeyNotInt", resourceCulture);
            }
        }
        
        internal static string Expression_ParseErrors {
            get {
                return ResourceManager.GetString("Expression_ParseErrors", resourceCulture);
            }
        }
        
        internal static string FieldType_ExtendedPropertiesMissing {
            get {
                return ResourceManager.GetString("FieldType_ExtendedPropertiesMissing", resourceCulture);
            }
        }
        
        internal static string FieldType_InvalidPrintFieldDataType {
            get {
                return ResourceManager.GetString("FieldType_InvalidPrintFieldDataType", resourceCulture);
            }
        }
        
        internal static string FieldType_UnsupportedColumnDataTypeFormat {
            get {
                return ResourceManager.GetString("FieldType_UnsupportedColumnDataTypeFormat", resourceCulture);
            }
        }
        
        internal static string FileAdapter_FileNameSetException {
            get {
                return ResourceManager.GetString("FileAdapter_FileNameSetException", resourceCulture);
            }
        }
        
        internal static string FileAdapter_OpenQBadKeys {
            get {
                return ResourceManager.GetString("FileAdapter_OpenQBadKeys", resourceCulture);
            }
        }
        
        internal static string FileAdapter_OpenQBadQuery {
            get {
                return ResourceManager.GetString("FileAdapter_OpenQBadQuery", resourceCulture);
            }
        }
        
        internal static string FileAdapter_OpenQKeySpecFmt {
            get {
                return ResourceManager.GetString("FileAdapter_OpenQKeySpecFmt", resourceCulture);
            }
        }
        
        internal static string FileObjectHelper_FileNotFound {
            get {
                return ResourceManager.GetString("FileObjectHelper_FileNotFound", resourceCulture);
            }
        }
        
        internal static string FileOpenAttr_TooManyFormats {
            get {
                return ResourceManager.GetString("FileOpenAttr_TooManyFormats", resourceCulture);
            }
        }
        
        internal static string Generic_InvalidArrayRegionParameters {
            get {
                return ResourceManager.GetString("Generic_InvalidArrayRegionParameters", resourceCulture);
            }
        }
        
        internal static string GenericMarshaller_ColFormatExcFmt {
            get {
                return ResourceManager.GetString("GenericMarshaller_ColFormatExcFmt", resourceCulture);
            }
        }
        
        internal static string GenericMarshaller_FldFormatExcFmt {
            get {
                return ResourceManager.GetString("GenericMarshaller_FldFormatExcFmt", resourceCulture);
            }
        }
        
        internal static string MplxChannel_IOFailure_AggregateFormat {
            get {
                return ResourceManager.GetString("MplxChannel_IOFailure_AggregateFormat", resourceCulture);
            }
        }
        
        internal static string MplxChannel_IOFailure_General {
            get {
                return ResourceManager.GetString("MplxChannel_IOFailure_General", resourceCulture);
            }
        }
        
        internal static string MplxChannel_IOFailure_Send {
            get {
                return ResourceManager.GetString("MplxChannel_IOFailure_Send", resourceCulture);
            }
        }
        
        internal static string MplxChannel_NegotiateAuth_Exception {
            get {
                return ResourceManager.GetString("MplxChannel_NegotiateAuth_Exception", resourceCulture);
            }
        }
        
        internal static string ne_AcceptorResultInvalid {
            get {
                return ResourceManager.GetString("ne_AcceptorResultInvalid", resourceCulture);
            }
        }
        
        internal static string ne_AcceptSecurityContext {
            get {
                return ResourceManager.GetString("ne_AcceptSecurityContext", resourceCulture);
            }
        }
        
        internal static string ne_AcqCredServerUser {
            get {
                return ResourceManager.GetString("ne_AcqCredServerUser", resourceCulture);
            }
        }
        
        internal static string ne_BadTokenInitDecoding {
            get {
                return ResourceManager.GetString("ne_BadTokenInitDecoding", resourceCulture);
            }
        }
        
        internal static string ne_CompleteAuthToken {
            get {
                return ResourceManager.GetString("ne_CompleteAuthToken", resourceCulture);
            }
        }
        
        internal static string ne_CredCacheCursorError {
            get {
                return ResourceManager.GetString("ne_CredCacheCursorError", resourceCulture);
            }
        }
        
        internal static string ne_CredCacheMutexWaitFailure {
            get {
                return ResourceManager.GetString("ne_CredCacheMutexWaitFailure", resourceCulture);
            }
        }
        
        internal static string ne_CredCacheMutexWaitTimeout {
            get {
                return ResourceManager.GetString("ne_CredCacheMutexWaitTimeout", resourceCulture);
            }
        }
        
        internal static string ne_CredCachMutexRelease {
            get {
                return ResourceManager.GetString("ne_CredCachMutexRelease", resourceCulture);
            }
        }
        
        internal static string ne_CredInternError {
            get {
                return ResourceManager.GetString("ne_CredInternError", resourceCulture);
            }
        }
        
        internal static string ne_DecodeNtlmLength {
            get {
                return ResourceManager.GetString("ne_DecodeNtlmLength", resourceCulture);
            }
        }
        
        internal static string ne_DecryptMessageFailure {
            get {
                return ResourceManager.GetString("ne_DecryptMessageFailure", resourceCulture);
            }
        }
        
        internal static string ne_DecryptNtlmData {
            get {
                return ResourceManager.GetString("ne_DecryptNtlmData", resourceCulture);
            }
        }
        
        internal static string ne_EimConnectFailure {
            get {
                return ResourceManager.GetString("ne_EimConnectFailure", resourceCulture);
            }
        }
        
        internal static string ne_EimConnectInfoQueryFailure {
            get {
                return ResourceManager.GetString("ne_EimConnectInfoQueryFailure", resourceCulture);
            }
        }
        
        internal static string ne_EimCreateHandleFailure {
            get {
                return ResourceManager.GetString("ne_EimCreateHandleFailure", resourceCulture);
            }
        }
        
        internal static string ne_EimInvalidTargetAssociation {
            get {
                return ResourceManager.GetString("ne_EimInvalidTargetAssociation", resourceCulture);
            }
        }
        
        internal static string ne_EimNoTargetAssociation {
            get {
                return ResourceManager.GetString("ne_EimNoTargetAssociation", resourceCulture);
            }
        }
        
        internal static string ne_GetMicFailure {
            get {
                return ResourceManager.GetString("ne_GetMicFailure", resourceCulture);
            }
        }
        
        internal static string ne_GetTargetCredsFromSourceError {
            get {
                return ResourceManager.GetString("ne_GetTargetCredsFromSourceError", resourceCulture);
            }
        }
        
        internal static string ne_GetUserNameExFailed {
            get {
                return ResourceManager.GetString("ne_GetUserNameExFailed", resourceCulture);
            }
        }
        
        internal static string ne_GssAcquireCredFailed {
            get {
                return ResourceManager.GetString("ne_GssAcquireCredFailed", resourceCulture);
            }
        }
        
        internal static string ne_GssAcquireCredForServerFailed {
            get {
                return ResourceManager.GetString("ne_GssAcquireCredForServerFailed", resourceCulture);
            }
        }
        
        internal static string ne_GssBuildSpnegoTargetFailed {
            get {
                return ResourceManager.GetString("ne_GssBuildSpnegoTargetFailed", resourceCulture);
            }
        }
        
        internal static string ne_GssBuildSpnegoTargetNotParsed {
            get {
                return ResourceManager.GetString("ne_GssBuildSpnegoTargetNotParsed", resourceCulture);
            }
        }
        
        internal static string ne_GssKrb5Error {
            get {
                return ResourceManager.GetString("ne_GssKrb5Error", resourceCulture);
            }
        }
        
        internal static string ne_GssMechKrb5NotSupported {
            get {
                return ResourceManager.GetString("ne_GssMechKrb5NotSupported", resourceCulture);
            }
        }
        
        internal static string ne_GssReleaseBufferForSendMessage {
            get {
                return ResourceManager.GetString("ne_GssReleaseBufferForSendMessage", resourceCulture);
            }
        }
        
        internal static string ne_GssUnwrapFailed {
            get {
                return ResourceManager.GetString("ne_GssUnwrapFailed", resourceCulture);
            }
        }
        
        internal static string ne_GssWrapForSendMessage {
            get {
                return ResourceManager.GetString("ne_GssWrapForSendMessage", resourceCulture);
            }
        }
        
        internal static string ne_HandshakeErrorMsg {
            get {
                return ResourceManager.GetString("ne_HandshakeErrorMsg", resourceCulture);
            }
        }
        
        internal static string ne_HandshakeInProgressSequence {
            get {
                return ResourceManager.GetString("ne_HandshakeInProgressSequence", resourceCulture);
            }
        }
        
        internal static string ne_HandshakeRequestsUnsupportedNtlm {
            get {
                return ResourceManager.GetString("ne_HandshakeRequestsUnsupportedNtlm", resourceCulture);
            }
        }
        
        internal static string ne_InvalidClientReqMicResponse {
            get {
                return ResourceManager.GetString("ne_InvalidClientReqMicResponse", resourceCulture);
            }
        }
        
        internal static string ne_InvalidHsMessageHeader {
            get {
                return ResourceManager.GetString("ne_InvalidHsMessageHeader", resourceCulture);
            }
        }
        
        internal static string ne_InvalidInitiatorMechlistGenerate {
            get {
                return ResourceManager.GetString("ne_InvalidInitiatorMechlistGenerate", resourceCulture);
            }
        }
        
        internal static string ne_Krb5BuildClientPrincipal {
            get {
                return ResourceManager.GetString("ne_Krb5BuildClientPrincipal", resourceCulture);
            }
        }
        
        internal static string ne_Krb5ccGenerateNewError {
            get {
                return ResourceManager.GetString("ne_Krb5ccGenerateNewError", resourceCulture);
            }
        }
        
        internal static string ne_Krb5CCInitializeError {
            get {
                return ResourceManager.GetString("ne_Krb5CCInitializeError", resourceCulture);
            }
        }
        
        internal static string ne_Krb5InitError {
            get {
                return ResourceManager.GetString("ne_Krb5InitError", resourceCulture);
            }
        }
        
        internal static string ne_Krb5NoDefaultRealm {
            get {
                return ResourceManager.GetString("ne_Krb5NoDefaultRealm", resourceCulture);
            }
        }
        
        internal static string ne_Krb5ParseNameError {
            get {
                return ResourceManager.GetString("ne_Krb5ParseNameError", resourceCulture);
            }
        }
        
        internal static string ne_KrbInitialTicketRequest {
            get {
                return ResourceManager.GetString("ne_KrbInitialTicketRequest", resourceCulture);
            }
        }
        
        internal static string ne_Mask {
            get {
                return ResourceManager.GetString("ne_Mask", resourceCulture);
            }
        }
        
        internal static string ne_MessageFrameLength {
            get {
                return ResourceManager.GetString("ne_MessageFrameLength", resourceCulture);
            }
        }
        
        internal static string ne_MessageProtectionFailure {
            get {
                return ResourceManager.GetString("ne_MessageProtectionFailure", resourceCulture);
            }
        }
        
        internal static string ne_MissingClientReqMicResponse {
            get {
                return ResourceManager.GetString("ne_MissingClientReqMicResponse", resourceCulture);
            }
        }
        
        internal static string ne_MissingMechsInHandshakeMessage {
            get {
                return ResourceManager.GetString("ne_MissingMechsInHandshakeMessage", resourceCulture);
            }
        }
        
        internal static string ne_MissingOrInvalidReqMic {
            get {
                return ResourceManager.GetString("ne_MissingOrInvalidReqMic", resourceCulture);
            }
        }
        
        internal static string ne_NegotiatedImpersonationError {
            get {
                return ResourceManager.GetString("ne_NegotiatedImpersonationError", resourceCulture);
            }
        }
        
        internal static string ne_NegotiatedProtectionError {
            get {
                return ResourceManager.GetString("ne_NegotiatedProtectionError", resourceCulture);
            }
        }
        
        internal static string ne_NotAuthenticated {
            get {
                return ResourceManager.GetString("ne_NotAuthenticated", resourceCulture);
            }
        }
        
        internal static string ne_NotAuthenticatedToSend {
            get {
                return ResourceManager.GetString("ne_NotAuthenticatedToSend", resourceCulture);
            }
        }
        
        internal static string ne_OK {
            get {
                return ResourceManager.GetString("ne_OK", resourceCulture);
            }
        }
        
        internal static string ne_ProcessingFinalTokenFailure {
            get {
                return ResourceManager.GetString("ne_ProcessingFinalTokenFailure", resourceCulture);
            }
        }
        
        internal static string ne_QueryContextAttributesNegoInfo {
            get {
                return ResourceManager.GetString("ne_QueryContextAttributesNegoInfo", resourceCulture);
            }
        }
        
        internal static string ne_QueryMicrosoftNegotiateSSPI {
            get {
                return ResourceManager.GetString("ne_QueryMicrosoftNegotiateSSPI", resourceCulture);
            }
        }
        
        internal static string ne_SocketRecvUnsuccessful {
            get {
                return ResourceManager.GetString("ne_SocketRecvUnsuccessful", resourceCulture);
            }
        }
        
        internal static string ne_SocketSendUnsuccessful {
            get {
                return ResourceManager.GetString("ne_SocketSendUnsuccessful", resourceCulture);
            }
        }
        
        internal static string ne_SpnegoParseErrorDefectiveToken {
            get {
                return ResourceManager.GetString("ne_SpnegoParseErrorDefectiveToken", resourceCulture);
            }
        }
        
        internal static string ne_SpnegoParseErrorJobLog {
            get {
                return ResourceManager.GetString("ne_SpnegoParseErrorJobLog", resourceCulture);
            }
        }
        
        internal static string ne_SpnegoParseErrorOutOfMemory {
            get {
                return ResourceManager.GetString("ne_SpnegoParseErrorOutOfMemory", resourceCulture);
            }
        }
        
        internal static string ne_SpnegoParseIncomplete {
            get {
                return ResourceManager.GetString("ne_SpnegoParseIncomplete", resourceCulture);
            }
        }
        
        internal static string ne_SpnegoParseInvalidToken {
            get {
                return ResourceManager.GetString("ne_SpnegoParseInvalidToken", resourceCulture);
            }
        }
        
        internal static string ne_SpnegoParseUnknownError {
            get {
                return ResourceManager.GetString("ne_SpnegoParseUnknownError", resourceCulture);
            }
        }
        
        internal static string ne_TokenRespMechType {
            get {
                return ResourceManager.GetString("ne_TokenRespMechType", resourceCulture);
            }
        }
        
        internal static string ne_TruncatedHandshakeErrorMsg {
            get {
                return ResourceManager.GetString("ne_TruncatedHandshakeErrorMsg", resourceCulture);
            }
        }
        
        internal static string ne_UnexpectedEndOfStream {
            get {
                return ResourceManager.GetString("ne_UnexpectedEndOfStream", resourceCulture);
            }
        }
        
        internal static string ne_VerifyNtlmSig {
            get {
                return ResourceManager.GetString("ne_VerifyNtlmSig", resourceCulture);
            }
        }
        
        internal static string NegoExc_Source {
            get {
                return ResourceManager.GetString("NegoExc_Source", resourceCulture);
            }
        }
        
        internal static string NegotateAsyncHelper_DnsHostNotFound {
            get {
                return ResourceManager.GetString("NegotateAsyncHelper_DnsHostNotFound", resourceCulture);
            }
        }
        
        internal static string NegotiateAsyncHelper_EOS {
            get {
                return ResourceManager.GetString("NegotiateAsyncHelper_EOS", resourceCulture);
            }
        }
        
        internal static string NegotiateAsyncHelper_InvalidKrb5HostIp {
            get {
                return ResourceManager.GetString("NegotiateAsyncHelper_InvalidKrb5HostIp", resourceCulture);
            }
        }
        
        internal static string PackedField_ConversionOverflowFmt {
            get {
                return ResourceManager.GetString("PackedField_ConversionOverflowFmt", resourceCulture);
            }
        }
        
        internal static string PackedField_InvalidDataFmt {
            get {
                return ResourceManager.GetString("PackedField_InvalidDataFmt", resourceCulture);
            }
        }
        
        internal static string PackedField_InvalidTransFmt {
            get {
                return ResourceManager.GetString("PackedField_InvalidTransFmt", resourceCulture);
            }
        }
        
        internal static string ParmTypeRep_AttrMissingFmt {
            get {
                return ResourceManager.GetString("ParmTypeRep_AttrMissingFmt", resourceCulture);
            }
        }
        
        internal static string ParmTypeRep_DtfHmsNotSupported {
            get {
                return ResourceManager.GetString("ParmTypeRep_DtfHmsNotSupported", resourceCulture);
            }
        }
        
        internal static string ParmTypeRep_DtfIsoNotSupported {
            get {
                return ResourceManager.GetString("ParmTypeRep_DtfIsoNotSupported", resourceCulture);
            }
        }
        
        internal static string ParmTypeRep_InvByteSize {
            get {
                return ResourceManager.GetString("ParmTypeRep_InvByteSize", resourceCulture);
            }
        }
        
        internal static string ParmTypeRep_InvFloatSize {
            get {
                return ResourceManager.GetString("ParmTypeRep_InvFloatSize", resourceCulture);
            }
        }
        
        internal static string ParmTypeRep_InvIntSize {
            get {
                return ResourceManager.GetString("ParmTypeRep_InvIntSize", resourceCulture);
            }
        }
        
        internal static string ParmTypeRep_ParmCircularity {
            get {
                return ResourceManager.GetString("ParmTypeRep_ParmCircularity", resourceCulture);
            }
        }
        
        internal static string ParmTypeRep_ParmDupNameFmt {
            get {
                return ResourceManager.GetString("ParmTypeRep_ParmDupNameFmt", resourceCulture);
            }
        }
        
        internal static string PrintFile_ExpectedActiveRow {
            get {
                return ResourceManager.GetString("PrintFile_ExpectedActiveRow", resourceCulture);
            }
        }
        
        internal static string PrintFile_FeodFailure {
            get {
                return ResourceManager.GetString("PrintFile_FeodFailure", resourceCulture);
            }
        }
        
        internal static string PrintFile_FeodFileNotOpen {
            get {
                return ResourceManager.GetString("PrintFile_FeodFileNotOpen", resourceCulture);
            }
        }
        
        internal static string PrintFile_InvalidOperation {
            get {
                return ResourceManager.GetString("PrintFile_InvalidOperation", resourceCulture);
            }
        }
        
        internal static string PrintFile_ResetFailure {
            get {
                return ResourceManager.GetString("PrintFile_ResetFailure", resourceCulture);
            }
        }
        
        internal static string PrintingProps_RendererElementReadOnly {
            get {
                return ResourceManager.GetString("PrintingProps_RendererElementReadOnly", resourceCulture);
            }
        }
        
        internal static string PrintingProps_RendererSettingReadOnly {
            get {
                return ResourceManager.GetString("PrintingProps_RendererSettingReadOnly", resourceCulture);
            }
        }
        
        internal static string PrintingProps_SectionLocked {
            get {
                return ResourceManager.GetString("PrintingProps_SectionLocked", resourceCulture);
            }
        }
        
        internal static string ProgParm_ArgExcDontCareDirectionNone {
            get {
                return ResourceManager.GetString("ProgParm_ArgExcDontCareDirectionNone", resourceCulture);
            }
        }
        
        internal static string RpcSync_Reentrancy {
            get {
                return ResourceManager.GetString("RpcSync_Reentrancy", resourceCulture);
            }
        }
        
        internal static string SecureStringSafeBuffer_UpdateNotAllowed {
            get {
                return ResourceManager.GetString("SecureStringSafeBuffer_UpdateNotAllowed", resourceCulture);
            }
        }
        
        internal static string SocketAsyncHelper_EOS {
            get {
                return ResourceManager.GetString("SocketAsyncHelper_EOS", resourceCulture);
            }
        }
        
        internal static string SourceFactory_ExtConfigException {
            get {
                return ResourceManager.GetString("SourceFactory_ExtConfigException", resourceCulture);
            }
        }
        
        internal static string SourceFactory_PlatformNotSupported {
            get {
                return ResourceManager.GetString("SourceFactory_PlatformNotSupported", resourceCulture);
            }
        }
        
        internal static string SqlBulkWriteFileBase_AdoExcRecCountFmt {
            get {
                return ResourceManager.GetString("SqlBulkWriteFileBase_AdoExcRecCountFmt", resourceCulture);
            }
        }
        
        internal static string SqlBulkWriteFileBase_AdoNet {
            get {
                return ResourceManager.GetString("SqlBulkWriteFileBase_AdoNet", resourceCulture);
            }
        }
        
        internal static string SqlBulkWriteFileBase_BackgroundExcFmt {
            get {
                return ResourceManager.GetString("SqlBulkWriteFileBase_BackgroundExcFmt", resourceCulture);
            }
        }
        
        internal static string SqlBulkWriteFileBase_DateTimeMismatch {
            get {
                return ResourceManager.GetString("SqlBulkWriteFileBase_DateTimeMismatch", resourceCulture);
            }
        }
        
        internal static string SqlBulkWriteFileBase_ErrorFmt {
            get {
                return ResourceManager.GetString("SqlBulkWriteFileBase_ErrorFmt", resourceCulture);
            }
        }
        
        internal static string SqlBulkWriteFileBase_ErrRecNumFmt {
            get {
                return ResourceManager.GetString("SqlBulkWriteFileBase_ErrRecNumFmt", resourceCulture);
            }
        }
        
        internal static string SqlBulkWriteFileBase_FormatExcFmt {
            get {
                return ResourceManager.GetString("SqlBulkWriteFileBase_FormatExcFmt", resourceCulture);
            }
        }
        
        internal static string SqlBulkWriteFileBase_InvalidFormatFmt {
            get {
                return ResourceManager.GetString("SqlBulkWriteFileBase_InvalidFormatFmt", resourceCulture);
            }
        }
        
        internal static string SqlFileAttr_InvBinColDfltFmt {
            get {
                return ResourceManager.GetString("SqlFileAttr_InvBinColDfltFmt", resourceCulture);
            }
        }
        
        internal static string SqlFileAttr_InvDtColDfltFmt {
            get {
                return ResourceManager.GetString("SqlFileAttr_InvDtColDfltFmt", resourceCulture);
            }
        }
        
        internal static string SqlFileObject_MaxMembersOutOfRange {
            get {
                return ResourceManager.GetString("SqlFileObject_MaxMembersOutOfRange", resourceCulture);
            }
        }
        
        internal static string SqlFileObject_UdfAggregate {
            get {
                return ResourceManager.GetString("SqlFileObject_UdfAggregate", resourceCulture);
            }
        }
        
        internal static string SqlObjectName_InvalidQuotedId {
            get {
                return ResourceManager.GetString("SqlObjectName_InvalidQuotedId", resourceCulture);
            }
        }
        
        internal static string SqlTimeConverter_TimeValueOverflow {
            get {
                return ResourceManager.GetString("SqlTimeConverter_TimeValueOverflow", resourceCulture);
            }
        }
        
        internal static string SslAsyncHelper_AuthComplete_NoEncryption {
            get {
                return ResourceManager.GetString("SslAsyncHelper_AuthComplete_NoEncryption", resourceCulture);
            }
        }
        
        internal static string SslAsyncHelper_AuthComplete_NotAuth {
            get {
                return ResourceManager.GetString("SslAsyncHelper_AuthComplete_NotAuth", resourceCulture);
            }
        }
        
        internal static string SslAsyncHelper_EOS {
            get {
                return ResourceManager.GetString("SslAsyncHelper_EOS", resourceCulture);
            }
        }
        
        internal static string SslAsyncHelper_InvalidIP {
            get {
                return ResourceManager.GetString("SslAsyncHelper_InvalidIP", resourceCulture);
            }
        }
        
        internal static string SslAsyncHelper_IpParseFailureFmt {
            get {
                return ResourceManager.GetString("SslAsyncHelper_IpParseFailureFmt", resourceCulture);
            }
        }
        
        internal static string SslExc_Dialog_Banner {
            get {
                return ResourceManager.GetString("SslExc_Dialog_Banner", resourceCulture);
            }
        }
        
        internal static string SslExc_Dialog_Button3 {
            get {
                return ResourceManager.GetString("SslExc_Dialog_Button3", resourceCulture);
            }
        }
        
        internal static string SslExc_Dialog_Cancel {
            get {
                return ResourceManager.GetString("SslExc_Dialog_Cancel", resourceCulture);
            }
        }
        
        internal static string SslExc_Dialog_Proceed {
            get {
                return ResourceManager.GetString("SslExc_Dialog_Proceed", resourceCulture);
            }
        }
        
        internal static string SslExc_Dialog_Title {
            get {
                return ResourceManager.GetString("SslExc_Dialog_Title", resourceCulture);
            }
        }
        
        internal static string SslExc_PromptFormat {
            get {
                return ResourceManager.GetString("SslExc_PromptFormat", resourceCulture);
            }
        }
        
        internal static string StructureType_ArgExcNoMembers {
            get {
                return ResourceManager.GetString("StructureType_ArgExcNoMembers", resourceCulture);
            }
        }
        
        internal static string UserPasswordCredential_ReadOnly {
            get {
                return ResourceManager.GetString("UserPasswordCredential_ReadOnly", resourceCulture);
            }
        }
        
        internal static string UserPasswordCredential_StarDomainPassword {
            get {
                return ResourceManager.GetString("UserPasswordCredential_StarDomainPassword", resourceCulture);
            }
        }
        
        internal static string ZonedField_ConversionOverflowFmt {
            get {
                return ResourceManager.GetString("ZonedField_ConversionOverflowFmt", resourceCulture);
            }
        }
    }
}
