/*
 * Restores saved ASP.NET global settings from an XML parameters file into the machine-level
 * configuration of the installed framework version and, for major version 2 or later, into its
 * web-level configuration as well. The static constructor finds every tagged private static
 * handler and maps its group name to a delegate. The instance Restore reads each
 * /ASPNETparameters/group element and sends it to the handler registered under its name attribute.
 * Handlers only change the loaded ASPNETConfiguration objects, and files are written after all
 * groups have run. Failures are reported as warnings on the RestoreEnv instead of being thrown.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.XPath;
using System.Collections.Generic;
using ASPNETConfigure;
using PsaFactory;

namespace psadumpagent {
    internal sealed class AspNetGlobalSettingsRestorer {
        /// <summary>
        /// Marks a private static method as the handler for one group name. The constructor rejects
        /// null and empty names, so the handler map never gets an empty key from this attribute.
        /// </summary>
        [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
        private class ConfigurationGroupRestoreMethod : Attribute {
            private readonly String m_groupName;

            public String GroupName {
                get {
                    return m_groupName;
                }
            }

            public ConfigurationGroupRestoreMethod(String groupName) {
                if (groupName == null) {
                    throw new ArgumentNullException("groupName");
                }
                if (groupName == String.Empty) {
                    throw new ArgumentException("groupName is empty string");
                }

                m_groupName = groupName;
            }
        }

        /// <summary>
        /// Every tagged method must match this signature exactly. If one does not, CreateDelegate
        /// throws inside the static constructor and the type fails to initialise. The third
        /// argument is null when the framework major version is below 2.
        /// </summary>
        private delegate void ConfigurationGroupRestorer(XPathNavigator groupNavigator, ASPNETConfiguration aspnetConfig, ASPNETConfiguration aspnetWebConfig);

        /// <summary>
        /// Filled once by the static constructor and only read afterwards. The key is the group
        /// name taken from the attribute.
        /// </summary>
        private static readonly Dictionary<String, ConfigurationGroupRestorer> s_configurationGroupRestorers;

        static AspNetGlobalSettingsRestorer() {
            s_configurationGroupRestorers = new Dictionary<String, ConfigurationGroupRestorer>();
            Object[] attributes;
            // Only static non-public methods of this class are scanned. Because the indexer is
            // used rather than Add, a second method with the same group name replaces the first
            // instead of throwing.
            foreach (MethodInfo restorerMethod in typeof(AspNetGlobalSettingsRestorer).GetMethods(BindingFlags.Static | BindingFlags.NonPublic)) {
                attributes = restorerMethod.GetCustomAttributes(typeof(ConfigurationGroupRestoreMethod), false);
                if (attributes.Length > 0) {
                    s_configurationGroupRestorers[((ConfigurationGroupRestoreMethod)attributes[0]).GroupName] = (ConfigurationGroupRestorer)Delegate.CreateDelegate(typeof(ConfigurationGroupRestorer), restorerMethod);
                }
            }
        }

        private readonly String m_configurationFilenameToRestore;
        private readonly Version m_frameworkVersionToUpdate;
        private readonly RestoreEnv m_restoreEnv;

        /// <summary>
        /// The constructor is private, so instances exist only inside the static Restore, after the
        /// framework version has been resolved.
        /// </summary>
        private AspNetGlobalSettingsRestorer(RestoreEnv restoreEnv, String configurationFilename, Version frameworkVersion) {
            m_restoreEnv = restoreEnv;
            m_configurationFilenameToRestore = configurationFilename;
            m_frameworkVersionToUpdate = frameworkVersion;
        }

        /// <summary>
        /// Argument checks and a missing file throw to the caller. Failures after that point become
        /// warnings.
        /// </summary>
        public static void Restore(RestoreEnv restoreEnv, String configurationFilename) {
            if (restoreEnv == null) {
                throw new ArgumentNullException("restoreEnv");
            }
            if (configurationFilename == null) {
                throw new ArgumentNullException("configurationFilename");
            }
            if (configurationFilename == String.Empty) {
                throw new ArgumentException("configurationFilename is empty string");
            }
            if (!File.Exists(configurationFilename)) {
                throw new FileNotFoundException("File not found", configurationFilename);
            }

            // The component version is looked up by file name without its directory, so
            // "C:\backup\params.xml" is looked up as "params.xml". A null or empty result means
            // the component is not installed.
            String versionString = PsaFactory.Psafactory.psa.ComponentVersionInfo(Path.GetFileName(configurationFilename));
            if (String.IsNullOrEmpty(versionString)) {
                restoreEnv.addWarning("Unable to restore ASP.NET global settings: component isn't installed");
                return;
            }
            try {
                // A version string that Version cannot parse, such as "abc", throws here and is
                // turned into a warning by the catch below.
                Version frameworkVersion = new Version(versionString);

                AspNetGlobalSettingsRestorer restorer = new AspNetGlobalSettingsRestorer(restoreEnv, configurationFilename, frameworkVersion);
                restorer.Restore();
            } catch (Exception ex) {
                restoreEnv.addWarning("Unable to restore ASP.NET global settings", ex.Message);
            }
        }

        /// <summary>
        /// Loads the current configuration, applies every known group from the parameters file,
        /// then writes the configuration back. Any exception stops the work and is logged as a
        /// warning.
        /// </summary>
        private void Restore() {
            try {
                m_restoreEnv.addDebug("Restore ASP.NET global settings for component " + Path.GetFileName(m_configurationFilenameToRestore));

                String aspnetConfigFilename = ASPNETConfiguration.getMachineConfigFilePath(m_frameworkVersionToUpdate);

                ASPNETConfiguration aspnetConfig = new ASPNETConfiguration();
                // The ".default" file beside the configuration path is loaded into the
                // ASPNETConfiguration before the live document.
                aspnetConfig.loadDefault(aspnetConfigFilename + ".default");
                XmlDocument aspnetConfigDoc = new XmlDocument();
                // With a null resolver, loading the document does not fetch external resources
                // referenced from it.
                aspnetConfigDoc.XmlResolver = null;
                aspnetConfigDoc.Load(aspnetConfigFilename);
                aspnetConfig.load(aspnetConfigDoc);

                String aspnetWebConfigFilename = null;
                ASPNETConfiguration aspnetWebConfig = null;
                XmlDocument aspnetWebConfigDoc = null;
                // The web-level configuration is handled only for framework major version 2 or
                // later. For 1.x, aspnetWebConfig stays null, and only the cas_settings handler
                // reads it, after checking for null.
                if (m_frameworkVersionToUpdate.Major >= 2) {
                    aspnetWebConfig = new ASPNETConfiguration();
                    aspnetWebConfigDoc = new XmlDocument();
                    aspnetWebConfigDoc.XmlResolver = null;
                    aspnetWebConfigFilename = ASPNETConfiguration.getWebConfigFilePath(m_frameworkVersionToUpdate);
                    aspnetWebConfig.loadDefault(aspnetWebConfigFilename + ".default");
                    aspnetWebConfigDoc.Load(aspnetWebConfigFilename);
                    aspnetWebConfig.load(aspnetWebConfigDoc);
                }

                XmlReaderSettings readerSettings = new XmlReaderSettings();
                readerSettings.DtdProcessing = DtdProcessing.Ignore;
                readerSettings.XmlResolver = null;
                XPathNavigator navigator;
                // The XPathDocument reads the whole file while the reader is open, so the
                // navigator stays usable after the using block closes the reader.
                using (XmlReader reader = XmlReader.Create(m_configurationFilenameToRestore, readerSettings)) {
                    navigator = new XPathDocument(reader).CreateNavigator();
                }
                String namespaceUri = navigator.GetNamespace(String.Empty);
                String currentGroupName;
                foreach (XPathNavigator groupNavigator in navigator.Select("/ASPNETparameters/group")) {
                    // If the name attribute is missing, GetAttribute returns an empty string
                    // rather than null, so the ContainsKey lookup below does not throw. Such a
                    // group is then skipped.
                    currentGroupName = groupNavigator.GetAttribute("name", namespaceUri);
                    m_restoreEnv.addDebug("Restore ASP.NET global settngs group " + currentGroupName);
                    // A group with no registered handler is logged and otherwise ignored.
                    if (s_configurationGroupRestorers.ContainsKey(currentGroupName)) {
                        s_configurationGroupRestorers[currentGroupName](groupNavigator, aspnetConfig, aspnetWebConfig);
                    }
                }

                // Nothing is written until every group has been applied, so an exception in a
                // handler leaves both files untouched. The machine-level file is written before
                // the web-level one, so a failure in the second save leaves the first already
                // written.
                aspnetConfig.save();
                aspnetConfigDoc.Save(aspnetConfigFilename);

                if (m_frameworkVersionToUpdate.Major >= 2) {
                    aspnetWebConfig.save();
                    aspnetWebConfigDoc.Save(aspnetWebConfigFilename);
                }
            } catch (Exception ex) {
                m_restoreEnv.addWarning("Unable to restore ASP.NET global settings", ex.Message);
            }
        }

        /// <summary>
        /// Each mapValue under the conn_strings param sets one connection string from its name
        /// attribute to its value attribute. If a name repeats, the later value wins.
        /// </summary>
        [ConfigurationGroupRestoreMethod("conn_strings")]
        private static void connectionStringsGroupRestorer(XPathNavigator groupNavigator, ASPNETConfiguration aspnetConfig, ASPNETConfiguration aspnetWebConfig) {
            if (groupNavigator == null) {
                throw new ArgumentNullException("groupNavigator");
            }
            if (aspnetConfig == null) {
                throw new ArgumentNullException("aspnetConfig");
            }

            String namespaceUri = groupNavigator.GetNamespace(String.Empty);
            foreach (XPathNavigator mapValueNavigator in groupNavigator.Select("param[@name='conn_strings']/mapValue")) {
                aspnetConfig.ConnectionStrings[mapValueNavigator.GetAttribute("name", namespaceUri)] = mapValueNavigator.GetAttribute("value", namespaceUri);
            }
        }

        /// <summary>
        /// The mode is assigned even when the param is absent, in which case it is null. Map
        /// entries are then added or overwritten by name.
        /// </summary>
        [ConfigurationGroupRestoreMethod("custom_errors")]
        private static void customErrorsGroupRestorer(XPathNavigator groupNavigator, ASPNETConfiguration aspnetConfig, ASPNETConfiguration aspnetWebConfig) {
            if (groupNavigator == null) {
                throw new ArgumentNullException("groupNavigator");
            }
            if (aspnetConfig == null) {
                throw new ArgumentNullException("aspnetConfig");
            }

            String namespaceUri = groupNavigator.GetNamespace(String.Empty);
            aspnetConfig.CustomErrorsMode = getGroupParamValue(groupNavigator, "custom_err_mode");
            foreach (XPathNavigator mapValueNavigator in groupNavigator.Select("param[@name='custom_errors']/mapValue")) {
                aspnetConfig.CustomErrors[mapValueNavigator.GetAttribute("name", namespaceUri)] = mapValueNavigator.GetAttribute("value", namespaceUri);
            }
        }

        /// <summary>
        /// The language is assigned even if null. Debug mode changes only when the value parses as
        /// a Boolean, such as "True" or "false", in any case. Otherwise the existing setting is
        /// kept.
        /// </summary>
        [ConfigurationGroupRestoreMethod("page_and_runtime")]
        private static void pageAndRuntimeGroupRestorer(XPathNavigator groupNavigator, ASPNETConfiguration aspnetConfig, ASPNETConfiguration aspnetWebConfig) {
            if (groupNavigator == null) {
                throw new ArgumentNullException("groupNavigator");
            }
            if (aspnetConfig == null) {
                throw new ArgumentNullException("aspnetConfig");
            }

            aspnetConfig.DefaultLanguage = getGroupParamValue(groupNavigator, "def_language");

            Boolean debugMode;
            if (Boolean.TryParse(getGroupParamValue(groupNavigator, "debug_mode"), out debugMode)) {
                aspnetConfig.DebugMode = debugMode;
            }
        }

        /// <summary>
        /// All five values are assigned directly, so a param missing from the group sets its
        /// property to null.
        /// </summary>
        [ConfigurationGroupRestoreMethod("globalization")]
        private static void globalizationGroupRestorer(XPathNavigator groupNavigator, ASPNETConfiguration aspnetConfig, ASPNETConfiguration aspnetWebConfig) {
            if (groupNavigator == null) {
                throw new ArgumentNullException("groupNavigator");
            }
            if (aspnetConfig == null) {
                throw new ArgumentNullException("aspnetConfig");
            }

            aspnetConfig.RequestEncoding = getGroupParamValue(groupNavigator, "req_enc");
            aspnetConfig.ResponseEncoding = getGroupParamValue(groupNavigator, "res_enc");
            aspnetConfig.FileEncoding = getGroupParamValue(groupNavigator, "file_enc");
            aspnetConfig.Culture = getGroupParamValue(groupNavigator, "culture");
            aspnetConfig.UICulture = getGroupParamValue(groupNavigator, "ui_culture");
        }

        /// <summary>
        /// The same trust level and override flag go to both configurations when the web-level one
        /// exists. The override flag is applied only when its text parses as a Boolean.
        /// </summary>
        [ConfigurationGroupRestoreMethod("cas_settings")]
        private static void casSettingsGroupRestorer(XPathNavigator groupNavigator, ASPNETConfiguration aspnetConfig, ASPNETConfiguration aspnetWebConfig) {
            if (groupNavigator == null) {
                throw new ArgumentNullException("groupNavigator");
            }
            if (aspnetConfig == null) {
                throw new ArgumentNullException("aspnetConfig");
            }

            String trustLevel = getGroupParamValue(groupNavigator, "trust_level");
            Boolean allowOverride;
            Boolean allowOverrideParsed = Boolean.TryParse(getGroupParamValue(groupNavigator, "trust_level_allow_override"), out allowOverride);

            aspnetConfig.TrustLevel = trustLevel;
            if (allowOverrideParsed) {
                aspnetConfig.LocationAllowOverride = allowOverride;
            }
            if (aspnetWebConfig != null) {
                aspnetWebConfig.TrustLevel = trustLevel;
                if (allowOverrideParsed) {
                    aspnetWebConfig.LocationAllowOverride = allowOverride;
                }
            }
        }

        /// <summary>
        /// The session timeout changes only when the text parses as an Int32. For example, "20"
        /// sets 20, while "20min" or a missing param leaves the current value.
        /// </summary>
        [ConfigurationGroupRestoreMethod("other")]
        private static void otherGroupRestorer(XPathNavigator groupNavigator, ASPNETConfiguration aspnetConfig, ASPNETConfiguration aspnetWebConfig) {
            if (groupNavigator == null) {
                throw new ArgumentNullException("groupNavigator");
            }
            if (aspnetConfig == null) {
                throw new ArgumentNullException("aspnetConfig");
            }

            aspnetConfig.AuthenticationMode = getGroupParamValue(groupNavigator, "auth_mode");

            int sessionTimeout;
            if (Int32.TryParse(getGroupParamValue(groupNavigator, "sess_timeout"), out sessionTimeout)) {
                aspnetConfig.SessionTimeout = sessionTimeout;
            }
        }

        /// <summary>
        /// Returns the value attribute of the first param child whose name attribute equals
        /// paramName. It returns null when no such param exists, and an empty string when the param
        /// has no value attribute.
        /// </summary>
        private static String getGroupParamValue(XPathNavigator groupNavigator, String paramName) {
            if (groupNavigator == null) {
                throw new ArgumentNullException("groupNavigator");
            }
            if (paramName == null) {
                throw new ArgumentNullException("paramName");
            }
            if (paramName == String.Empty) {
                throw new ArgumentException("paramName is empty string");
            }

            XPathNavigator paramNavigator = groupNavigator.SelectSingleNode(String.Format("param[@name='{0}']", paramName));
            if (paramNavigator != null) {
                return paramNavigator.GetAttribute("value", paramNavigator.GetNamespace(String.Empty));
            }
            return null;
        }
    }
}
