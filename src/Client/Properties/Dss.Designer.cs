namespace CYRIVO.DataGate.Client.Properties {
    
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "16.5.0.0")]
    internal sealed class Dss : global::System.Configuration.ApplicationSettingsBase {
        
        private static Dss defaultInstance = ((Dss)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Dss())));
        
        public static Dss Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool UseOldSchemaSyntax {
            get {
                return ((bool)(this["UseOldSchemaSyntax"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute(".")]
        public char ObjectNameDotSubstitution {
            get {
                return ((char)(this["ObjectNameDotSubstitution"]));
            }
        }
    }
}
