namespace CYRIVO.DataGate.Client.Properties {
    
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "15.9.0.0")]
    internal sealed class AltEncodingProps : global::System.Configuration.ApplicationSettingsBase {
        
        private static AltEncodingProps defaultInstance = ((AltEncodingProps)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new AltEncodingProps())));
        
        public static AltEncodingProps Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string EncodingFactoryImpl {
            get {
                return ((string)(this["EncodingFactoryImpl"]));
            }
        }
    }
}
