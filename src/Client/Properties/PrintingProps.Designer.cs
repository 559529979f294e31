namespace CYRIVO.DataGate.Client.Properties {
    
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "15.9.0.0")]
    public sealed class PrintingProps : global::System.Configuration.ApplicationSettingsBase {
        
        private static PrintingProps defaultInstance = ((PrintingProps)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new PrintingProps())));
        
        private static void RendererPathDiagnostic(global::System.Configuration.SettingsPropertyValue spv) {
        }
        
        private static bool TryGetRendererPathClassic(out string rendererPath) {
            rendererPath = null;
            string drsRegPath = @"Software\CYRIVO\DataGate Renderer";
            Microsoft.Win32.RegistryKey baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32);
            Microsoft.Win32.RegistryKey drsKey = baseKey.OpenSubKey(drsRegPath);
            using (baseKey) {
                using (drsKey) {
                    if (drsKey != null) {
                        string path = drsKey.GetValue("RendererPath") as string;
                        if (path != null) {
                            rendererPath = path;
                        }
                    }
                }
            }
            return rendererPath != null;
        }
							
		public static PrintingProps Default {
			get {
				return defaultInstance;
			}
		}
		
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string Renderer {
            get {
                return ((string)(this["Renderer"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool RenderInProc {
            get {
                return ((bool)(this["RenderInProc"]));
            }
        }

        public static bool IsRendererPathMissing() {
            global::System.Configuration.SettingsPropertyValue spv = defaultInstance.PropertyValues["Renderer"];
            RendererPathDiagnostic(spv);
            return spv == null || spv.UsingDefaultValue || spv.Property.DefaultValue.ToString() == spv.PropertyValue.ToString();
        }

        public static string GetRendererPath() { // blank or null is as good as not found
            string rendParm = Default.Renderer;

            string configRv;
            if (IsRendererPathMissing() && TryGetRendererPathClassic(out configRv)) {
                rendParm = configRv;
            }

            return rendParm;
        }
        public static void SetRendererPathInMachineConfig(string path) {
            global::System.Configuration.Configuration machineConfig = global::System.Configuration.ConfigurationManager.OpenMachineConfiguration();
            SetRendererPath(path, machineConfig);
        }

        public static void SetRendererPath(string path, global::System.Configuration.Configuration config) {
            if (config == null) {
                throw new global::System.ArgumentNullException("config");
            }
            string appSettingsSectionGroupName = string.Empty;
            global::System.Configuration.ApplicationSettingsGroup applicationSettingsSectionGroup = config.GetSectionGroup("applicationSettings") as global::System.Configuration.ApplicationSettingsGroup;
            if (applicationSettingsSectionGroup == null) {
                config.SectionGroups.Add("applicationSettings", new global::System.Configuration.ApplicationSettingsGroup());
                applicationSettingsSectionGroup = config.GetSectionGroup("applicationSettings") as global::System.Configuration.ApplicationSettingsGroup;
                appSettingsSectionGroupName = config.RootSectionGroup.SectionGroupName;
            }
            string sectionName = typeof(PrintingProps).FullName;
            global::System.Configuration.ClientSettingsSection clientSettingsSection = applicationSettingsSectionGroup.Sections.Get(sectionName) as global::System.Configuration.ClientSettingsSection;
            if (clientSettingsSection == null) {
                clientSettingsSection = new global::System.Configuration.ClientSettingsSection();
                clientSettingsSection.LockItem = true;    // aoids check against MinRequiredRuntimeVersion attribute (Runtime version missing or default)
                applicationSettingsSectionGroup.Sections.Add(typeof(PrintingProps).FullName, clientSettingsSection);
            }
            if (clientSettingsSection.ElementInformation.IsLocked) {
                throw new CYRIVO.DataGate.Common.dgException(CYRIVO.DataGate.Common.dgErrorNumber.dgEdbREGDENIED, new System.AccessViolationException(MiscMessages.PrintingProps_SectionLocked));
            }
            if (string.IsNullOrEmpty(appSettingsSectionGroupName)) {
                appSettingsSectionGroupName = clientSettingsSection.SectionInformation.SectionName;
            }
            global::System.Configuration.SettingElement settingElement = clientSettingsSection.Settings.Get("Renderer");
            if (settingElement == null) {
                settingElement = new global::System.Configuration.SettingElement("Renderer", global::System.Configuration.SettingsSerializeAs.String);
                settingElement.LockItem = true;     // avoids Verifiy check against MinRequiredRuntimeVersion attribute (Runtime version missing or default)
                clientSettingsSection.Settings.Add(settingElement);
            }
            if (settingElement.IsReadOnly()) {
                throw new CYRIVO.DataGate.Common.dgException(CYRIVO.DataGate.Common.dgErrorNumber.dgEdbREGDENIED, new System.AccessViolationException(MiscMessages.PrintingProps_RendererElementReadOnly));
            }
            if (settingElement.Value == null) {
                settingElement.Value = new System.Configuration.SettingValueElement();
                settingElement.Value.LockItem = true;   // avoids check against MinRequiredRuntimeVersion attribute (Runtime version missing or default)
            }
            if (settingElement.Value.IsReadOnly()) {
                throw new CYRIVO.DataGate.Common.dgException(CYRIVO.DataGate.Common.dgErrorNumber.dgEdbREGDENIED, new System.AccessViolationException(MiscMessages.PrintingProps_RendererSettingReadOnly));
            }   
            if (settingElement.Value.ValueXml == null) {
                settingElement.Value.ValueXml = new System.Xml.XmlDocument().CreateElement("value");
            }
            settingElement.Value.ValueXml.InnerText = path;
            config.Save(System.Configuration.ConfigurationSaveMode.Modified);
            global::System.Configuration.ConfigurationManager.RefreshSection(appSettingsSectionGroupName);
        }

    }
}
