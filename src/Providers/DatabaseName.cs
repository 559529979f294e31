/*
 * Maps database names to stored source profiles kept in two stores: a configuration file, either
 * per-user or machine-wide, whose settings section holds one Base64 serialized and data-protected
 * profile per short name, and older registry keys under the current-user and local-machine hives.
 * ParseDbName strips an optional *Public or *Current marker from a name, and that marker decides
 * which store is searched or written. Register writes to the registry when an entry for the name
 * already exists there and to the config file otherwise, while Unregister removes the name from
 * both stores. Lookups try the config files first and fall back to the registry. Two static
 * ConfigurationCache objects hold the opened configurations, and every save drops the cached
 * object so the next Get rereads the file.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Security;
using System.Security.Permissions;
using System.Collections.Generic;
using System.Configuration;
using Microsoft.Win32;
using System.ComponentModel;
using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.Client.Properties;

namespace CYRIVO.DataGate.Providers
{
    public static class DatabaseName
    {
        /// <summary>
        /// Both types are resolved once, when the class is first used; passing false makes a
        /// missing type give null rather than an exception, and SectionClassCompatibilityCheck
        /// throws when either one is null.
        /// </summary>
        private readonly static Type s_redirectedAppSettingsType = Type.GetType(CompatibleAppSettingsTypeString, false);
        private readonly static Type s_redirectedDpapiProtectedConfigProvType = Type.GetType(CompatibleDpapiProtectedConfigProvTypeString, false);

        /// <summary>
        /// These strings replace the running framework's assembly-qualified names whenever a type
        /// name is written into the config file; see SectionClassCompatibilityCheck.
        /// </summary>
        private const string CompatibleAppSettingsTypeString = "System.Configuration.AppSettingsSection, System.Configuration, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a";
        private const string CompatibleDpapiProtectedConfigProvTypeString = "System.Configuration.DpapiProtectedConfigurationProvider, System.Configuration, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a";

        /// <summary>
        /// When DatabaseNames.config is missing but a Datagate.config exists in the same folder,
        /// GetConfigMap copies the older file to the new name before opening it.
        /// </summary>
        private const string LegacyConfigFileName = "Datagate.config";
        private const string ConfigFileName = "DatabaseNames.config";

        /// <summary>
        /// A name prefixed with *Current is looked up only in the per-user stores, and a name
        /// prefixed with *Public only in the machine-wide ones; a name without a prefix searches
        /// per-user first, then machine-wide.
        /// </summary>
        private const string STARCURRENT = "*Current";
        public const string STARPUBLIC = "*Public";

        /// <summary>
        /// The settings section that holds the profiles: each key is a short database name, and
        /// each value is a profile serialized by SourcePersisterBase64.
        /// </summary>
        private const string CONFIGSECT = "CYRIVO.DataGate.Providers.DatabaseName.dgNames";
        /// <summary>
        /// GetOrAddAppSettingsSection registers a DPAPI provider under this name in the
        /// configProtectedData section and uses it to encrypt the profile section.
        /// </summary>
        private const string PROTECTPROVIDER = "DataProtectionConfigurationProvider.cyrivo.com";
        private const string PROTECTCONFIGSECT = "configProtectedData";

        /// <summary>
        /// The public cache opens the file under CommonApplicationData, and the private cache opens
        /// the file under LocalApplicationData. Both are shared by every caller and thread.
        /// </summary>
        private readonly static ConfigurationCache s_publicCache = new ConfigurationCache(true);
        private readonly static ConfigurationCache s_privateCache = new ConfigurationCache(false);

        // The section is protected only where the platform's DPAPI configuration provider works
        // (Mono's throws NotSupportedException); elsewhere the profiles stay protected by ProtectedDataDP.
        private readonly static bool s_sectionProtectionAvailable = IsSectionProtectionAvailable();

        /// <summary>
        /// Removes the short name from the config store picked by the name's *Public marker, saving
        /// only if the key was present. It then always tries the registry as well, ignoring any
        /// errors there. Fetching the section can create or encrypt it as a side effect.
        /// </summary>
        public static void Unregister(string dbName)
        {
            if (String.IsNullOrEmpty(dbName))
                throw new NoDbNameException(dbName);

            string internalName; bool publicDbs;
            var configCache = GetConfigCache(dbName, out internalName, out publicDbs);
            var settings = GetOrAddAppSettingsSection(configCache, publicDbs);

            if (settings != null && settings.Settings != null && settings.Settings[internalName] != null)
            {
                settings.Settings.Remove(internalName);
                SaveConfig(configCache);
            }

            UnregisterClassic(dbName);
        }

        /// <summary>
        /// If a registry entry for the name already exists, the profile is written there and that
        /// result is returned. Otherwise a clone of the caller's profile is renamed to the full
        /// dbName, *Public prefix included. It is serialized under the short name, replacing any
        /// earlier value, and saved. The clone is returned and the caller's object is left
        /// unchanged.
        /// </summary>
        public static SourceProfile Register(SourceProfile sp, string dbName)
        {
            if (String.IsNullOrEmpty(dbName))
                throw new NoDbNameException(dbName);
            if (sp == null)
                throw new ArgumentNullException("sp");

            SourceProfile registeredSp;

            if (TryRegisterClassic(sp, dbName, out registeredSp))
                return registeredSp;

            string internalName; bool publicDbs;
            ConfigurationCache configCache = null;
            // Any failure while parsing the name or picking the cache is reported as dgEACCESS,
            // with the original exception kept inside.
            try { configCache = GetConfigCache(dbName, out internalName, out publicDbs); }
            catch (Exception ex) { throw new dgException(dgErrorNumber.dgEACCESS, ex); }

            sp = sp.Clone() as SourceProfile;
            sp.SetDbName(dbName);

            var settings = GetOrAddAppSettingsSection(configCache, publicDbs);

            // The protector scope follows the store: machine scope for the machine-wide file and
            // user scope for the per-user file. FindSourceProfile chooses the same way when it
            // reads the value back.
            var dp = publicDbs ? ProtectedDataDP.NewLocalMachine() : ProtectedDataDP.NewCurrentUser();
            var context = new System.Runtime.Serialization.StreamingContext(
                System.Runtime.Serialization.StreamingContextStates.All, dp);

            var kve = new KeyValueConfigurationElement(internalName,
                SourcePersisterBase64.Serialize(sp, context));

            // Removing an existing key first means that registering a name again replaces its
            // stored value.
            if (settings.Settings[internalName] != null)
                settings.Settings.Remove(internalName);

            settings.Settings.Add(kve);

            SaveConfig(configCache);

            // Drops the cached Configuration even when Save returned early in the shared-folder
            // case, so the next Get reads the file from disk again.
            configCache.FlushCache();

            return sp;
        }

        private static void SaveConfig(ConfigurationCache configCache)
        {
            // Set before every save so the type names written into the file are rewritten to the
            // compatible strings below. Without it (Mono has no such property) the file carries
            // the running framework's type names.
            try { SetTypeStringTransformer(configCache.Get()); }
            catch (MissingMethodException) { }
            // Save writes the file and clears the cached Configuration. Any section object fetched
            // before this point belongs to the discarded instance and must be fetched again.
            configCache.Save();
        }

        private static void SetTypeStringTransformer(System.Configuration.Configuration cfg)
        {
            // The configuration system passes each type name through this delegate as it writes
            // the file.
            cfg.TypeStringTransformer = SectionClassCompatibilityCheck;
        }

        /// <summary>
        /// Returns the named section as T. If a section with that name exists but has another type,
        /// it is removed and a new empty T is added in its place.
        /// </summary>
        private static T GetConfigOfType<T>(ConfigurationCache configCache, string name) where T: ConfigurationSection, new()
        {
            var cfg = configCache.Get();
            var sectGetter = cfg.GetSection(name);

            if (sectGetter != null && !(sectGetter is T))
            {
                cfg.Sections.Remove(name);
                sectGetter = null;
            }

            var derivedSectGetter = sectGetter as T;
            if (derivedSectGetter == null)
            {
                derivedSectGetter = new T();
                cfg.Sections.Add(name, derivedSectGetter);
                // A new section is written at once only if a file already exists. Otherwise it
                // lives only in memory until the next save. (Mono's HasFile is true for a missing file.)
                if (cfg.HasFile && File.Exists(cfg.FilePath)) SaveConfig(configCache);
            }

            return derivedSectGetter;
        }

        /// <summary>
        /// Returns the profile section and, on first use, encrypts it. This happens only when DPAPI
        /// section protection works on this platform and ProtectedDataDP supports the store's
        /// scope. The steps are: back up the existing file, save, register the DPAPI provider with
        /// the matching machine or user scope, then mark the section protected and save again. In
        /// the shared fallback folder nothing is written, and the section comes back unprotected.
        /// </summary>
        private static AppSettingsSection GetOrAddAppSettingsSection(ConfigurationCache configCache, bool bIsPublic)
        {
            var appSettings = GetConfigOfType<AppSettingsSection>(configCache, CONFIGSECT);

            if (!appSettings.SectionInformation.IsProtected && s_sectionProtectionAvailable
                && ((bIsPublic && ProtectedDataDP.IsMachineScopeAvailable)
                    || (!bIsPublic && ProtectedDataDP.IsUserScopeAvailable)))
            {
                // A failure to write the backup, from an argument or configuration error, does not
                // stop the protection steps.
                try
                {
                    var cfg = configCache.Get();
                    // A backup is taken only when the file already exists and is not in the shared
                    // fallback folder.
                    if (!(configCache.IsSharedLocalAppData || !cfg.HasFile))
                    {
                        var bkFile = configCache.GetBackupFileName();
                        cfg.SaveAs(bkFile);
                    }
                }
                catch (Exception e) when (e is ArgumentException || e is ConfigurationErrorsException)
                {
                }

                if (!configCache.IsSharedLocalAppData)
                {
                    // Saving here also drops the cached Configuration, so the sections fetched
                    // below come from a fresh read of the file.
                    SaveConfig(configCache);

                    var protectedSect = GetConfigOfType<ProtectedConfigurationSection>(configCache, PROTECTCONFIGSECT);
                    var info = protectedSect.Providers[PROTECTPROVIDER];

                    if (info == null)
                    {
                        var prov = new ProviderSettings(
                            PROTECTPROVIDER,
                            typeof(DpapiProtectedConfigurationProvider).AssemblyQualifiedName);

                        // useMachineProtection is written as "true" for the machine-wide store and
                        // "false" for the per-user store.
                        prov.Parameters.Add("useMachineProtection",
                            System.Xml.XmlConvert.ToString(bIsPublic));

                        // If the provider collection is locked or read-only, the provider is not
                        // added, info stays null, and the section is left unencrypted.
                        if (!protectedSect.ElementInformation.IsLocked
                                && !protectedSect.Providers.IsReadOnly())
                        {
                            protectedSect.Providers.Add(prov);

                            info = protectedSect.Providers[PROTECTPROVIDER];

                            SaveConfig(configCache);

                            // The save above discarded the Configuration that appSettings came
                            // from, so the section is fetched again from the reopened file.
                            appSettings = GetConfigOfType<AppSettingsSection>(configCache, CONFIGSECT);
                        }
                    }

                    if (info != null && !appSettings.ElementInformation.IsLocked)
                    {
                        // ProtectSection only marks the section; the save that follows writes it
                        // in encrypted form.
                        appSettings.SectionInformation.ProtectSection(PROTECTPROVIDER);
                        SaveConfig(configCache);
                    }
                }
            }

            return appSettings;
        }

        /// <summary>
        /// Encrypts a throwaway element once, when the class is first used. Any SystemException,
        /// such as NotSupportedException, means section protection is not available.
        /// </summary>
        private static bool IsSectionProtectionAvailable()
        {
            try { new DpapiProtectedConfigurationProvider().Encrypt(new System.Xml.XmlDocument().CreateElement("probe")); }
            catch (SystemException) { return false; }
            return true;
        }

        /// <summary>
        /// For example, an arg equal to the running AppSettingsSection's assembly-qualified name
        /// becomes CompatibleAppSettingsTypeString. Any other type name is returned unchanged.
        /// </summary>
        private static string SectionClassCompatibilityCheck(string arg)
        {
            // Write the redirected type names back as the compatible type strings
            // so that existing configuration files keep resolving them.
            if (s_redirectedAppSettingsType == null || s_redirectedDpapiProtectedConfigProvType == null)
                throw new SettingsPropertyNotFoundException(MiscMessages.DatabaseName_ConfigTypeNotFound);

            if (arg == s_redirectedAppSettingsType.AssemblyQualifiedName)
            {
                arg = CompatibleAppSettingsTypeString;
            }
            else
            {
                if (arg == s_redirectedDpapiProtectedConfigProvType.AssemblyQualifiedName)
                {
                    arg = CompatibleDpapiProtectedConfigProvTypeString;

                }
            }

            return arg;
        }

        /// <summary>
        /// A null profile gives an empty string, and this check comes before the tag check, so a
        /// null profile with an empty tag does not throw. A disposable clone is renamed to the tag
        /// and serialized with the protector carried in the context; the caller's profile keeps its
        /// name.
        /// </summary>
        public static string Serialize(string tag, SourceProfile sp, System.Runtime.Serialization.StreamingContext sc) 
        {
            if (sp == null)
                return string.Empty;
            if (string.IsNullOrEmpty(tag)) throw new ArgumentNullException("tag");

            using (var clone = sp.Clone() as SourceProfile)
            {
                clone.SetDbName(tag);
                return SourcePersisterBase64.Serialize(clone, sc);
            }
        }

        /// <summary>
        /// Stricter than the string overload: a null profile throws, and the stream must be
        /// writable. The renamed clone writes its own binary form directly to the stream.
        /// </summary>
        public static void Serialize(string tag, SourceProfile sp, Stream ostream)
        {
            if (sp == null) throw new ArgumentNullException("sp");
            if (string.IsNullOrEmpty(tag)) throw new ArgumentNullException("tag");
            if (ostream == null) throw new ArgumentNullException("ostream");
            if (!ostream.CanWrite) throw new System.InvalidOperationException();

            using (var clone = sp.Clone() as SourceProfile)
            {
                clone.SetDbName(tag);
                ((ISimpleSerializer)clone).Serialize(ostream);
            }
        }

        /// <summary>
        /// Empty input or an empty tag gives null. The tag names the profile only while it is
        /// deserialized; the name is then cleared to an empty string, so the caller must set it.
        /// </summary>
        public static SourceProfile Deserialize(string tag, string serSp, System.Runtime.Serialization.StreamingContext sc)
        {
            if (String.IsNullOrEmpty(serSp) || String.IsNullOrEmpty(tag))
                return null;

            var cleanSp = SourcePersisterBase64.Deserialize(tag, serSp, sc);
            cleanSp.SetDbName("");

            return cleanSp;
        }

        /// <summary>
        /// Merges config-file names with registry names, dropping a registry name that equals a
        /// config name under a current-culture case-insensitive comparison, then sorts the result.
        /// For example, config {"Sales"} and registry {"sales","HR"} give {"HR","Sales"}. Public
        /// names are returned without the *Public prefix.
        /// </summary>
        public static string[] GetNames(bool publicDbs)
        {

            var configNamesEnum = GetNamesEnum(publicDbs, false);
            var regNamesEnum = GetNamesEnum(publicDbs, true);

            var configNameList = new List<string>(configNamesEnum);
            // Evaluated lazily, when AddRange enumerates it, against the array of config keys.
            regNamesEnum = regNamesEnum.Where(db => !configNamesEnum.Contains(db, StringComparer.CurrentCultureIgnoreCase));
            
            configNameList.AddRange(regNamesEnum);
            
            configNameList.Sort();

            return configNameList.ToArray();
        }

        /// <summary>
        /// With classic set, returns the subkey names of the registry base key. Otherwise returns
        /// the keys of the config section, which can create or encrypt that section on first use.
        /// </summary>
        public static IEnumerable<string> GetNamesEnum(bool publicDbs, bool classic)
        {
            if (classic) return OldGetNames(publicDbs);
            
            var cfg = GetConfigCache(publicDbs);
            
            if (cfg != null)
            {
                var section = GetOrAddAppSettingsSection(cfg, publicDbs);
                if (section != null) return section.Settings.AllKeys;
            }
            
            return Enumerable.Empty<string>();
        }

        /// <summary>
        /// Public names are qualified as "*Public/name" so that the lookup skips the per-user
        /// store. A registry-only name is still found through the fallback in the three-argument
        /// ToSourceProfile.
        /// </summary>
        public static SourceProfile[] GetSourceProfiles(bool publicDbs)
        {
            var dbNames = GetNames(publicDbs);

            SourceProfile[] ret = new SourceProfile[dbNames.Length];
            for (int i = 0; i < ret.Length; ++i)
            {
                var name = dbNames[i];
                if (publicDbs) name = DatabaseName.STARPUBLIC + "/" + name;
                ret[i] = ToSourceProfile(name, true);
            }

            return ret;
        }

        /// <summary>
        /// Lazy: the names are read, and each profile is loaded, only when the result is
        /// enumerated, and again on every enumeration.
        /// </summary>
        public static IEnumerable<SourceProfile> GetSourceProfilesEnum(bool publicDbs, bool classic)
        {
            return GetNamesEnum(publicDbs, classic).Select(dbName =>
            {
                if (publicDbs) dbName = DatabaseName.STARPUBLIC + "/" + dbName;
                return ToSourceProfile(dbName, true);
            });
        }

        /// <summary>
        /// Copies the profile through its copy constructor and clears the name, leaving an unnamed
        /// profile.
        /// </summary>
        public static SourceProfile FromSourceProfile(SourceProfile sourceProfile)
        {
            SourceProfile ret = new SourceProfile(sourceProfile);
            ret.SetDbName(String.Empty);

            return ret;
        }

        public static SourceProfile ToSourceProfile(string dbName)
        {
            return ToSourceProfile(dbName, true);
        }

        public static SourceProfile ToSourceProfile(string dbName, bool bFromRegistry)
        {
            return ToSourceProfile(dbName, bFromRegistry, false);
        }

        /// <summary>
        /// When the config-file lookup gives null, the name is looked up in the registry instead,
        /// which throws if no key is found there either. With bFromSecStorage false this never
        /// returns null.
        /// </summary>
        public static SourceProfile ToSourceProfile(string dbName, bool bFromSecStorage, bool bDetectDuplicates)
        {
            SourceProfile ret = ToSourceProfile(dbName, bFromSecStorage, bDetectDuplicates, false);

            if (bFromSecStorage && ret == null) // fall back to legacy
                ret = ToSourceProfile(dbName, /*from secure storage*/ true, false, /*classic*/ true);

            return ret;
        }

        /// <summary>
        /// Without storage, returns a new profile that carries only the name. Otherwise, for a
        /// config lookup: unless *Public is given, the per-user file is searched first; then,
        /// unless *Current is given or a profile was found, the machine-wide file. For example,
        /// "Sales" missing per-user but present machine-wide is returned named "Sales", while
        /// "*Public/Sales" comes back named "*Public/Sales". With bClassic set, the lookup goes to
        /// the registry instead.
        /// </summary>
        public static SourceProfile ToSourceProfile(string dbName, bool bFromSecStorage,
                                                    bool bDetectDuplicates, bool bClassic)
        {
            SourceProfile sp = null;

            if (!bFromSecStorage)
            {
                sp = new SourceProfile();
                sp.SetDbName(dbName);
            }
            else
            {
                if (String.IsNullOrEmpty(dbName))
                    throw new NoDbNameException(dbName);

                bool starPublicExplicitlySpecified, starCurrent;
                string shortName;

                ParseDbName(dbName, out starPublicExplicitlySpecified, out starCurrent, out shortName);

                var found = false;

                if (!bClassic)
                {
                    var bIgnoreSpecifiedStarPubClause = false;

                    // *Current
                    if (!starPublicExplicitlySpecified)
                    {
                        found = FindSourceProfile(shortName, false, false, out sp);
                        bIgnoreSpecifiedStarPubClause = true;
                    }

                    if (!found && !starCurrent)
                    {
                        found = FindSourceProfile(shortName, true, !starPublicExplicitlySpecified, out sp);
                        bIgnoreSpecifiedStarPubClause = true;
                    }

                    if (!bIgnoreSpecifiedStarPubClause)
                    {
                        sp = new SourceProfile();
                        sp.SetDbName(dbName);
                    }
                }
                else
                    sp = OldToSourceProfile(dbName, bFromSecStorage, out found);

                // After a hit, the same name is looked up in the other kind of store, config or
                // registry. Finding it there as well raises dgEdbDUPDB; a dgException from that
                // second lookup counts as no duplicate. The second profile is only tested for null
                // and is disposed at once.
                if (found && bDetectDuplicates)
                {
                    SourceProfile alternate = null;
                    try { alternate = ToSourceProfile(dbName, bFromSecStorage, false, !bClassic); }
                    catch (dgException) { }
                    finally { if (alternate != null) alternate.Dispose(); }

                    if (null != alternate)
                        throw new dgException(dgErrorNumber.dgEdbDUPDB);
                }

                // When the stored name equals the requested one ignoring case, the caller's
                // spelling is applied to the returned profile.
                if (!bClassic && sp != null
                    && !String.IsNullOrEmpty(sp.DatabaseName)
                    && sp.DatabaseName.Equals(dbName, StringComparison.CurrentCultureIgnoreCase))
                    sp.SetDbName(dbName); // (preserve explicitly-specified *Public)
            }

            return sp;
        }

        /// <summary>
        /// Reads the short-name key from the chosen store and deserializes it with a protector of
        /// the matching scope. For a machine-wide hit reached through an explicit *Public, the tag
        /// and the final name become "*Public/short", for example "*Public/Sales". For a hit
        /// reached without *Public, the plain short name is kept.
        /// </summary>
        private static bool FindSourceProfile(string shortName, bool searchPublic, bool impliedPublic, out SourceProfile sp)
        {
            bool found = false;
            sp = null;

            var configCache = GetConfigCache(searchPublic);
            if (configCache != null)
            {
                var appSettingsSec = GetOrAddAppSettingsSection(configCache, searchPublic);

                if (appSettingsSec != null && appSettingsSec.Settings != null)
                {
                    var keyValueElem = appSettingsSec.Settings[shortName];
                    if (keyValueElem != null)
                    {
                        if (!impliedPublic & searchPublic) shortName = STARPUBLIC + "/" + shortName;

                        var dp = searchPublic ? ProtectedDataDP.NewLocalMachine() : ProtectedDataDP.NewCurrentUser();
                        var context = new System.Runtime.Serialization.StreamingContext(
                            System.Runtime.Serialization.StreamingContextStates.All, dp);

                        sp = SourcePersisterBase64.Deserialize(shortName, keyValueElem.Value, context);
                        found = sp != null;

                        if (found && searchPublic && !impliedPublic)
                        {
                            // Fully qualify as *Public/
                            using (var disp = sp)
                            {
                                // The deserialized instance is disposed by the using block once
                                // its renamed clone exists.
                                sp = disp.Clone() as SourceProfile;
                                sp.SetDbName(shortName);
                            }
                        }
                    }
                }
            }

            return found;
        }

        /// <summary>
        /// Builds the data folder followed by two fixed subfolders, ending with a separator. When
        /// LocalApplicationData resolves to an empty path, the common folder is used instead with a
        /// "LocalAppDataShared" suffix, and the out flag is set. That flag makes ConfigurationCache
        /// skip every save.
        /// </summary>
        private static string GetConfigFileDir(System.Environment.SpecialFolder folder, out bool bIsSharedLocalAppData)
        {
            var dataDir = System.Environment.GetFolderPath(folder);

            bIsSharedLocalAppData = (folder == System.Environment.SpecialFolder.LocalApplicationData
                                        && String.IsNullOrEmpty(dataDir));

            if (bIsSharedLocalAppData)
                dataDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);

            var sb = new System.Text.StringBuilder();
            var culture = System.Globalization.CultureInfo.InvariantCulture;
        
            // ex. <Local Application Data>\CYRIVO\Datagate
            sb.Append(dataDir)
              .AppendFormat(culture, @"{0}CYRIVO", Path.DirectorySeparatorChar)
              .AppendFormat(culture, @"{0}Datagate", Path.DirectorySeparatorChar);

            // The suffix is appended with no separator, giving a folder such as
            // "...\CYRIVO\DatagateLocalAppDataShared\".
            if (bIsSharedLocalAppData)
                sb.Append("LocalAppDataShared");

            sb.Append(Path.DirectorySeparatorChar);

            return sb.ToString();
        }

        /// <summary>
        /// The machine-wide store lives under CommonApplicationData and the per-user store under
        /// LocalApplicationData. Both the machine and exe file names of the map point to the same
        /// file.
        /// </summary>
        private static ExeConfigurationFileMap GetConfigMap(bool bIsStarPublic, out bool bIsSharedLocalAppData)
        {
            var dataDir = GetConfigFileDir(bIsStarPublic ? System.Environment.SpecialFolder.CommonApplicationData :
                                                    System.Environment.SpecialFolder.LocalApplicationData,
                                           out bIsSharedLocalAppData);

            var cfgFile = dataDir + DatabaseName.ConfigFileName;

            if (!File.Exists(cfgFile))
            {
                var legacyCfgFile = dataDir + DatabaseName.LegacyConfigFileName;

                if (File.Exists(legacyCfgFile))
                    File.Copy(legacyCfgFile, cfgFile);
            }

            var map = new ExeConfigurationFileMap();

            // ex. <Local Application Data>\CYRIVO\Datagate\DatabaseNames.config
            map.MachineConfigFilename = cfgFile;
            map.ExeConfigFilename  = cfgFile;

            return map;
        }

        private static ConfigurationCache GetConfigCache(bool bStarPublic)
        {
            return bStarPublic ? s_publicCache : s_privateCache;
        }

        /// <summary>
        /// Only the explicit *Public flag picks the store here, so "*Current/x" uses the per-user
        /// file just as a plain "x" does. The short form becomes the key inside the section.
        /// </summary>
        private static ConfigurationCache GetConfigCache(string dbName, out string internalName, out bool publicDbs)
        {
            bool u;
            ParseDbName(dbName, out publicDbs, out u, out internalName);
            return GetConfigCache(publicDbs);
        }

        /// <summary>
        /// The returned file may not exist yet. Calling this can still copy the older config file
        /// to the new name.
        /// </summary>
        public static string GetConfigFilePath(bool bForStarPublic)
        {
            bool isSharedLocalAppData;
            return GetConfigMap(bForStarPublic, out isSharedLocalAppData).ExeConfigFilename;
        }

        /// <summary>
        /// Discards both cached configurations so the next access rereads the files, picking up
        /// changes made elsewhere.
        /// </summary>
        public static void RefreshConfig()
        {
            GetConfigCache(/*bStarPublic =*/ true).FlushCache();
            GetConfigCache(/*bStarPublic =*/ false).FlushCache();
        }

        /// <summary>
        /// Splits dbName with PathUtil.SplitName, remembering each separator, so that a short form
        /// which itself contains a path is kept whole.
        /// </summary>
        private static void ParseDbName(string dbName, out bool bIsExplicitStarPublic, out bool bIsStarCurrent, out string shortForm)
        {

          string embeddedStarPub = String.Empty;
          shortForm = String.Empty;

          // We need to find out if there's a '\' or '/' separated
          //   *Public name as rightmost part, but we must account for
          //   the fact that a dbName part may itself contain a path

          StringBuilder path = new StringBuilder();
          StringBuilder fragment = new StringBuilder(dbName);
          Queue<string> separators = new Queue<string>(2);

          while (fragment.Length != 0)
          {
              if (!String.IsNullOrEmpty(shortForm) && separators.Count > 0)
                  path.Append(separators.Dequeue());
              
              path.Append(shortForm);

              shortForm = path.ToString();
              string separator;
              CYRIVO.DataGate.Common.PathUtil.SplitName(fragment.ToString(), out fragment, out path, out separator);
              separators.Enqueue(separator);
          }

          // When a leading part was split off, it becomes the candidate marker; otherwise the
          // whole name is the short form.
          if (!String.IsNullOrEmpty(shortForm))
              embeddedStarPub = path.ToString();
          else
              shortForm = path.ToString();

          // Both marker checks are ordinal and ignore case, so "*public" counts as *Public.
          bIsExplicitStarPublic = DatabaseName.STARPUBLIC.Equals(embeddedStarPub, StringComparison.OrdinalIgnoreCase);
          bIsStarCurrent = STARCURRENT.Equals(embeddedStarPub, StringComparison.OrdinalIgnoreCase);

          // A leading part that is neither marker is joined back in front of the short form with
          // its own separator, so only the two markers are ever stripped.
          if (embeddedStarPub.Length > 0 && !bIsExplicitStarPublic && !bIsStarCurrent)
              shortForm = embeddedStarPub + separators.Dequeue() + shortForm;
        }

        /// <summary>
        /// A current-user protector, for callers passing it to Import or Export.
        /// </summary>
        public static IDataProtector GetNewUserProfileDataProtector()
        {
            return ProtectedDataDP.NewCurrentUser();
        }

        /// <summary>
        /// Reads the layout written by the protector-based Export: an Int32 count, then for each
        /// entry a length-prefixed UTF-8 name and a serialized profile string. The profile is
        /// deserialized under a placeholder tag and then given the name read from the stream. A
        /// count of zero or less gives an empty array.
        /// </summary>
        public static SourceProfile[] Import(IDataProtector protector, Stream input, bool bLeaveStreamOpen)
        {
            if (protector == null) throw new ArgumentNullException("protector");
            if (input == null) throw new ArgumentNullException("input");

            var imported = new List<SourceProfile>();

            using (var reader = new BinaryReader(input, Encoding.UTF8, bLeaveStreamOpen))
            {
                System.Runtime.Serialization.StreamingContext sc =
                    new System.Runtime.Serialization.StreamingContext(
                            System.Runtime.Serialization.StreamingContextStates.All, protector);

                int entryCountRem = reader.ReadInt32();

                while (entryCountRem-- > 0)
                {
                    string dbName = reader.ReadString();
                    string  serSp = reader.ReadString();

                    SourceProfile sp = Deserialize("unkown", serSp, sc);
                    sp.SetDbName(dbName);

                    imported.Add(sp);
                }
            }   

            return imported.ToArray();
        }

        /// <summary>
        /// Reads the layout of the other Export: an Int32 count, then for each entry a name read
        /// through the reader, followed by profile bytes that the profile reads directly from the
        /// underlying stream.
        /// </summary>
        public static SourceProfile[] Import(Stream input, bool bLeaveStreamOpen)
        {
            if (input == null) throw new ArgumentNullException("input");
            List<SourceProfile> imported = new List<SourceProfile>();

            using (var reader = new BinaryReader(input, Encoding.UTF8, bLeaveStreamOpen))
            {
                int entryCountRem = reader.ReadInt32();

                while (entryCountRem-- > 0)
                {
                    var dbName = reader.ReadString();

                    SourceProfile sp = new SourceProfile();
                    ((ISimpleSerializer)sp).Deserialize(input);

                    sp.SetDbName(dbName);
                    imported.Add(sp);
                }
            }

            return imported.ToArray();
        }

        /// <summary>
        /// Every name must resolve through ToSourceProfile, which throws for a name found nowhere,
        /// and an empty list raises ArgumentException. Writes the count, then each profile's name
        /// and its serialized string, encrypted with the given protector. The loaded profiles are
        /// disposed in the finally block even when writing fails.
        /// </summary>
        public static void Export(string[] names, IDataProtector protector, Stream output, bool bLeaveStreamOpen)
        {
            if (names == null) throw new ArgumentNullException("names");
            if (protector == null) throw new ArgumentNullException("protector");
            if (output == null) throw new ArgumentNullException("output");

            var sourceProfiles = new List<SourceProfile>();

            try
            {           
                foreach (var name in names)
                    sourceProfiles.Add(ToSourceProfile(name));
                    
                if (sourceProfiles.Count < 1)
                    throw new ArgumentException(MiscMessages.DatabaseName_NoNamesForExport, "names");

                using (var writer = new BinaryWriter(output, Encoding.UTF8, bLeaveStreamOpen))
                {
                    writer.Write(sourceProfiles.Count);
                     
                    System.Runtime.Serialization.StreamingContext sc =
                        new System.Runtime.Serialization.StreamingContext(
                                System.Runtime.Serialization.StreamingContextStates.All, protector);

                    foreach (var sp in sourceProfiles)
                    {
                        writer.Write(sp.DatabaseName);
                        writer.Write(Serialize(sp.DatabaseName, sp, sc));
                    }
                }
            }
            finally { foreach (var sp in sourceProfiles) sp.Dispose(); }
        }

        /// <summary>
        /// Names whose lookup gives null are skipped; if none remain, ArgumentException is raised.
        /// omitUser replaces the whole credential with an empty one and takes precedence over
        /// omitPswd. omitPswd keeps the user name but stores a null password of type
        /// SecurePassphrase.
        /// </summary>
        public static void Export(string[] names, Stream output, bool bLeaveStreamOpen, bool omitUser, bool omitPswd)
        {
            if (names == null) throw new ArgumentNullException("names");
            if (output == null) throw new ArgumentNullException("output");

            var sourceProfiles = new List<SourceProfile>();

            try
            {
                // Stored profiles are read-only: the omit options change writable clones.
                sourceProfiles.AddRange(names.Select(n => { using (var stored = ToSourceProfile(n)) return stored?.Clone() as SourceProfile; }).Where(
                    sp => sp != null));
                    
                if (sourceProfiles.Count < 1)
                    throw new ArgumentException(MiscMessages.DatabaseName_NoNamesForExport, "names");

                using (var writer = new BinaryWriter(output, Encoding.UTF8, bLeaveStreamOpen))
                {
                    writer.Write(sourceProfiles.Count);

                    foreach (var sp in sourceProfiles)
                    {
                        if (omitUser)
                            sp.Credential = new UserPasswordCredential();
                        else if (omitPswd)
                        {
                            UserPasswordCredential cred;
                            sp.Credential.ThrowIfNotUserPassword(out cred);

                            sp.Credential = new UserPasswordCredential(cred.User, (SecureString)null, PasswordType.SecurePassphrase);
                            
                        }
                        
                        writer.Write(sp.DatabaseName);
                        // The reader's name must reach the stream before the profile writes its
                        // own bytes there, which is why the writer is flushed first; Import relies
                        // on this order.
                        writer.Flush();
                        ((ISimpleSerializer)sp).Serialize(output);
                        output.Flush();
                    }
                }
            }
            finally { foreach (var sp in sourceProfiles) sp.Dispose(); }
        }

        /// <summary>
        /// Probes for an existing registry entry, treating any listed error as absent. Only whether
        /// the probe returned a profile is used, and the probe is disposed in the finally block.
        /// When an entry exists, OldRegister rewrites it and the result goes back to Register.
        /// </summary>
        private static bool TryRegisterClassic(SourceProfile sp, string dbName, out SourceProfile regSp)
        {
            regSp = null;

            try { bool t; regSp = OldToSourceProfile(dbName, /*fromClassic*/true, out t); }
            catch (Exception e) when
                (e is dgException || e is ArgumentException || e is UnauthorizedAccessException
                        || e is ObjectDisposedException || e is SystemException) { }
            finally { if (null != regSp) regSp.Dispose(); }

            if (null != regSp)
            {
                regSp = DatabaseName.OldRegister(sp, dbName);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Opens the key without creating it. An access error leaves the key null, and nothing is
        /// deleted. A key that exists but whose handle is invalid raises dgEdbREGDENIED.
        /// </summary>
        public static void UnregisterRegistryName(string dbName)
        {
            if (String.IsNullOrEmpty(dbName))
                throw new NoDbNameException(dbName);

            DbNameKey key = null;
            try { key = new DbNameKey(dbName); }
            catch (SecurityException) { }
            catch (UnauthorizedAccessException){ }

            using (key)
                if (key != null && key.Exists()) // don't create a key if one doesn't exist
                {
                    if (!key.IsValid) throw new dgException(dgErrorNumber.dgEdbREGDENIED);
                    key.DeleteKey();
                }
        }

        /// <summary>
        /// All listed errors are swallowed, so the config-file removal done in Unregister still
        /// stands when the registry step fails.
        /// </summary>
        private static void UnregisterClassic(string dbName)
        {
            try
            {
                DatabaseName.UnregisterRegistryName(dbName);
            }
            catch (Exception e) when 
                (e is dgException || e is ArgumentException || e is UnauthorizedAccessException
                        || e is ObjectDisposedException || e is SystemException) { }
        }

        /// <summary>
        /// The key is created or opened in the user hive unless *Public is given; if opening the
        /// user hive fails with a Win32Exception, and the name is not *Current, the machine hive is
        /// used. No usable key raises dgEdbREGDENIED. Any stored Password value is removed before
        /// the renamed clone writes its values, and the key is always closed.
        /// </summary>
        private static SourceProfile OldRegister(SourceProfile sp, string dbName)
        {
            if (String.IsNullOrEmpty(dbName))
                throw new NoDbNameException(dbName);

            DatabaseName.DbNameKey key = null;

            try
            {
                try { key = new DbNameKey(dbName, /*bool createKey = */ true); }
                catch (SecurityException) { }
                catch (UnauthorizedAccessException) { }

                if (key == null || !key.IsValid)
                    throw new dgException(dgErrorNumber.dgEdbREGDENIED);

                sp = sp.Clone() as SourceProfile;
                sp.SetDbName(dbName);

                key.DeleteValue("Password");

                ((IPersistentSourceProfile)sp).Externalize(key, NullNonDisposingDataProtector.Default);

                return sp;
            }

            finally { if (key != null) key.Close(); }
        }

        private static string[] OldGetNames(bool publicDbs)
        {
            return DatabaseName.DbNameKey.GetKeyNames(publicDbs);
        }

        /// <summary>
        /// Reading from the registry requires a valid key for the name and raises NoDbNameException
        /// otherwise; the found flag is set before that check. Without the registry, the profile is
        /// filled from DefaultDeserializer defaults. On any failure the new profile is disposed
        /// before the exception continues.
        /// </summary>
        private static SourceProfile OldToSourceProfile(string dbName, bool bFromRegistry, out bool bFoundInRegistry)
        {
            var sp = new SourceProfile();
            sp.SetDbName(dbName);

            IPersistentSourceProfile iPsp = sp;

            if (bFromRegistry)
            {
                if (String.IsNullOrEmpty(dbName))
                {
                    sp.Dispose();
                    throw new NoDbNameException(dbName);
                }

                var key = new DatabaseName.DbNameKey(dbName);

                try
                {
                    bFoundInRegistry = key.IsValid;
                    if (!key.IsValid)
                        throw new NoDbNameException(dbName);

                    iPsp.Materialize(key, NullNonDisposingDataProtector.Default);
                }
                catch { sp.Dispose(); throw; }
                finally { key.Close(); }
            }
            else
            {
                if (dbName == null)
                    dbName = String.Empty;

                try
                {
                    iPsp.Materialize(new DefaultDeserializer(dbName), NullNonDisposingDataProtector.Default);
                    bFoundInRegistry = false;
                }
                catch { sp.Dispose(); throw; }
            }

            return sp;
        }

        /// <summary>
        /// Opens its config file lazily using double-checked locking. Save writes the whole file
        /// and clears the cached object, and FlushCache just clears it; either way the next Get
        /// opens the file again.
        /// </summary>
        private class ConfigurationCache
        {
           
            public ConfigurationCache(bool bStarPublic)
            {
                m_current = null;
                m_bIsStarPublic = bStarPublic;
                m_threadLock = new object();
            }

            private void EnsureConfiguration()
            {
                if (m_current == null)
                {
                    lock (m_threadLock)
                    {
                        if(m_current == null)
                        {
                            bool tmp;
                            var config = ConfigurationManager.OpenMappedExeConfiguration(
                            CYRIVO.DataGate.Providers.DatabaseName.GetConfigMap(m_bIsStarPublic, out tmp),
                            ConfigurationUserLevel.None);

                            m_bIsSharedLocalAppData = tmp;
                            m_current = config;
                        }
                    }
                }
            }

            public System.Configuration.Configuration Get()
            {
                EnsureConfiguration();
                return m_current;
            }

            public bool IsSharedLocalAppData
            {
                get { EnsureConfiguration(); return m_bIsSharedLocalAppData; }
            }

            public void Save()
            {
                lock (m_threadLock)
                {
                    // Save needs a Configuration fetched through Get since the last save or flush.
                    if (m_current == null)
                        throw new ApplicationException();

                    // In the shared fallback folder nothing is ever written. The lock is
                    // reentrant, so reading this property while holding it does not deadlock.
                    if (IsSharedLocalAppData) return;

                    // Full: Mono's Modified mode writes only the changed entries of a section read from the file.
                    m_current.Save(ConfigurationSaveMode.Full);
                    m_current = null;
                }
            }

            public string GetBackupFileName()
            {
                var configFile = Get();

                var filename = System.IO.Path.GetFileName(configFile.FilePath);
                var dir = System.IO.Path.GetDirectoryName(configFile.FilePath);
                var counter = string.Empty;
                var count = 0;

                string backupFile;

                var culture = System.Globalization.CultureInfo.InvariantCulture;

                do
                {
                    backupFile = String.Format(culture, "{0}.bak{1}", filename, counter);
                    counter = (++count).ToString(culture);
                }
                while (CYRIVO.DataGate.Common.Util.ClrStringHelpers.ContainsOrdinalIgnoreCase(dir, backupFile) && count < 30);

                return System.IO.Path.Combine(dir, backupFile);
            }

            public void FlushCache()
            {
                lock (m_threadLock)
                {
                    m_current = null;
                }
            }

            private System.Configuration.Configuration m_current;
            private readonly bool m_bIsStarPublic;
            private readonly object m_threadLock;
            private bool m_bIsSharedLocalAppData;
        }

        /// <summary>
        /// Registry-backed persister for a single database name. The constructor parses the name
        /// and opens the subkey under the per-user base path in the current-user hive unless
        /// *Public is given. If no key results and *Current is not given, it opens the subkey under
        /// the public base path in the local-machine hive instead. Both hives use the 32-bit
        /// registry view.
        /// </summary>
        internal class DbNameKey : SourceProfilePersister, IDisposable
        {
            /// <summary>
            /// Only these names are read or written. GetValue returns the default for any other
            /// name and SetValue ignores it; matching is ordinal and case-sensitive.
            /// </summary>
            private static readonly string[] SupportedPropNames = new string[]
                                        { "InitialLibl", "ServerInstalledDir", "Port", "Qualifier", 
                                          "ServerDatabaseName", "ServerName", "Text",
                                          "Password", "PasswordType", "UserID" };

            private const string SubKeyConst = @"Software\CYRIVO\Acceler8-DB\CurrentVersion\Databases\";
            private const string SubPublicKeyConst = @"Software\CYRIVO\Acceler8-DB\CurrentVersion\Data Sources\*Public\";

            /// <summary>
            /// The subkey and the base hive key are both owned by this instance and released by
            /// DisposeKeys.
            /// </summary>
            private RegistryKey m_key, m_hive;
            private readonly string m_keyPath;
            private readonly bool m_starPubImplied;

            public void Dispose() { Dispose(true); }

            protected virtual void Dispose(bool bIsDisposing)
            {
                DisposeKeys();
            }

            private void DisposeKeys()
            {
                // The subkey is flushed before it is disposed, so values just written reach the
                // registry.
                if (this.Exists()) { m_key.Flush(); m_key.Dispose(); m_key = null; }
                if (m_hive != null) { m_hive.Dispose(); m_hive = null; }
            }

            private static RegistryKey GetKey(RegistryKey hive, string keyPath, bool createKey)
            {
                return createKey ? hive.CreateSubKey(keyPath)
                                : hive.OpenSubKey(keyPath);
            }

            public DbNameKey(string dbName) : this(dbName, false)
            {
            }
            
            public DbNameKey(string dbName, bool createKey) :
                        base(new System.Runtime.Serialization.StreamingContext(
                               System.Runtime.Serialization.StreamingContextStates.All, 
                               NullNonDisposingDataProtector.Default))
            {
                // The second flag is the *Current marker.
                bool isExplicitStarPub, isStarGrayArea;
                string shortName;

                DatabaseName.ParseDbName(dbName, out isExplicitStarPub, out isStarGrayArea, out shortName);

                m_starPubImplied = false;

                DisposeKeys();

                var userHive = RegistryHive.CurrentUser;

                if (!isExplicitStarPub)
                {
                    try
                    {
                        // A Win32Exception while opening the user hive releases whatever was
                        // opened. Unless the name is *Current, the machine hive is tried next.
                        m_hive = RegistryKey.OpenBaseKey(userHive, RegistryView.Registry32);
                        m_keyPath = SubKeyConst + shortName;
                        m_key = GetKey(m_hive, m_keyPath, createKey);
                    }
                    catch (Win32Exception) { this.DisposeKeys(); }
                }

                if (!this.Exists() && !isStarGrayArea)
                {
                    DisposeKeys();
                    m_hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                    m_keyPath = SubPublicKeyConst + shortName;
                    m_key = GetKey(m_hive, m_keyPath, createKey);

                    // True when the key was found in the machine hive without *Public being given;
                    // for example, "Sales" present only under the public path.
                    m_starPubImplied = this.Exists() && !isExplicitStarPub;
                }
            }

            /// <summary>
            /// With no key path the name is "*Current". A key under the public path gives
            /// "*Public\" plus its last segment, and any other key gives the last segment alone,
            /// such as "Sales".
            /// </summary>
            public override string GetDbName()
            {
                if (String.IsNullOrEmpty(m_keyPath))
                    return DatabaseName.STARCURRENT;

                var basePath = System.IO.Path.GetFileName(m_keyPath);
                if (!m_keyPath.StartsWith(SubPublicKeyConst))
                    return basePath;

                return DatabaseName.STARPUBLIC + @"\" + basePath;
            }     

            public override bool IsStarPubImplied { get { return m_starPubImplied; } }

            private void ThrowIfNotExists()
            {
                if (!this.Exists())
                    throw new NoDbNameException(this.GetDbName());
            }

            public override Object GetValue(string valName, Object defaultVal)
            {
                ThrowIfNotExists();
                return SupportsValue(valName) ? m_key.GetValue(valName, defaultVal) : defaultVal;
            }

            public override void SetValue(string valName, Object valObj)
            {
                ThrowIfNotExists();
                if (SupportsValue(valName)) m_key.SetValue(valName, valObj);
            }

            public override bool HasValue(string valName)
            {
                return SupportsValue(valName)
                    && this.Exists()
                    && m_key.GetValue(valName, null) != null;
            }

            public override bool SupportsValue(string valName)
            {
                return SupportedPropNames.Contains(valName, StringComparer.Ordinal);
            }

            /// <summary>
            /// False when no key is open or its handle is invalid. A NotImplementedException counts
            /// as valid, and any other exception counts as invalid.
            /// </summary>
            public override bool IsValid
            {
                get
                {
                    if (this.Exists())
                        try { return !m_key.Handle.IsInvalid; }
                        catch (NotImplementedException) { return true; } // Mono's emulated keys have no handle
                        catch { }

                    return false;
                }
            }

            public bool Exists()
            {
                return m_key != null;
            }

            public void DeleteValue(string valName)
            {
                ThrowIfNotExists();
                m_key.DeleteValue(valName, false /*false = don't throw if doesn't exist*/);
            }
            
            public void DeleteKey()
            {
                RegistryKey acceler8 = null;
                RegistryKey publicSources = null;

                try
                {
                    acceler8 = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32);
                    publicSources = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                    var ordinal = StringComparison.Ordinal;

                    // A subtree is deleted only when the key path lies under one of the two known
                    // base paths. The hives are compared by name, as each open gives a new key object.
                    if ((m_hive.Name == acceler8.Name && m_keyPath.StartsWith(SubKeyConst ,ordinal))
                        || (m_hive.Name == publicSources.Name && m_keyPath.StartsWith(SubPublicKeyConst, ordinal)))
                    {
                        m_hive.DeleteSubKeyTree(m_keyPath);
                        // The deleted key is released, so Exists reports false afterwards.
                        this.DisposeKeys();
                    }
                }
                finally { using (acceler8) { using (publicSources) { } } }
            }

            /// <summary>
            /// Returns an empty array when the base key is missing; the hive is disposed in every
            /// case.
            /// </summary>
            public static string[] GetKeyNames(bool publicDbs)
            {
                RegistryKey hive; string keyPath;
                if (publicDbs) { hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32); keyPath = DbNameKey.SubPublicKeyConst; }
                else { hive = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32); keyPath = DbNameKey.SubKeyConst; }

                using (hive)
                {
                    var ret = Array.Empty<string>();

                    using (var key = DbNameKey.GetKey(hive, keyPath, false))
                    {
                        if (key != null) { ret = key.GetSubKeyNames(); key.Close(); }
                    }

                    return ret;
                }
            }

            /// <summary>
            /// Releases both the subkey and the hive key, exactly as Dispose does.
            /// </summary>
            public void Close()
            {
                Dispose();
            }
        }
    }
}
