/*
 * Reads backup agent options from a fixed key under HKEY_LOCAL_MACHINE. The static constructor
 * sets the debug flag once, and the setter can change it afterwards. DumpMsSqlToScript reopens the
 * key on every access.
 */
using System;
using Microsoft.Win32;

namespace psadumpagent
{
    public class BackupConfig
    {
        protected static bool m_DebugMode;

        /// <summary>
        /// Any failure leaves DebugMode false: a missing key, a non-integer "Debug" value whose
        /// cast throws, or a registry access error. Any nonzero integer turns it on.
        /// </summary>
        static BackupConfig()
        {
            try {
                m_DebugMode = false;
                using (RegistryKey configKey = OpenConfigKey()) {
                    if (configKey == null)
                        return;
                    object value = configKey.GetValue("Debug");
                    if (value != null) {
                        m_DebugMode = 0 != (int)value;
                    }
                }
            }
            catch { }
        }
        public static bool DebugMode
        {
            get { return m_DebugMode; }
            set { m_DebugMode = value; }
        }
        protected static string ConfigKeyRoot
        {
            get {
                return @"SOFTWARE\Zalnotor\PSA Config\Config";
            }
        }

        protected static RegistryKey OpenConfigKey()
        {
            return Registry.LocalMachine.OpenSubKey(ConfigKeyRoot);
        }

        /// <summary>
        /// The option is disabled only by a value whose trimmed, lower-cased text is "false". For
        /// example, " False " disables it, "0" keeps it enabled, and a missing key or value returns
        /// true.
        /// </summary>
        public static bool DumpMsSqlToScript
        {
            get {
                using (RegistryKey configKey = OpenConfigKey()) {
                    if (configKey != null) {
                        object value = configKey.GetValue("DumpMsSqlToScript");
                        if(value != null) {
                            return value.ToString().Trim().ToLower() != "false";
                        }
                    }
                }
                return true;
            }
        }
    }
}
