namespace CYRIVO.DataGate.Client.Properties {
    
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "16.5.0.0")]
    internal sealed class SqlClient : global::System.Configuration.ApplicationSettingsBase {
        
        private static SqlClient defaultInstance = ((SqlClient)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new SqlClient())));
        
        public static SqlClient Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool UseBulkCopyForWriteRecordBlocking {
            get {
                return ((bool)(this["UseBulkCopyForWriteRecordBlocking"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("30")]
        public int BulkCopyTimeout {
            get {
                return ((int)(this["BulkCopyTimeout"]));
            }
        }
    }
}
