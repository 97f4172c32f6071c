/*
 * Checks that BackupConfig takes its settings from values under a key in HKEY_LOCAL_MACHINE, so
 * the tests need rights to write there. Through IClassFixture the fixture creates the key with
 * Debug = 1 before this class's tests run, and removes the whole top key after them.
 */
using System;
using Microsoft.Win32;
using Xunit;

namespace psadumpagent.Tests
{
    /// <summary>
    /// Sets the agent's registry key before BackupConfig is first touched, and removes it after.
    /// </summary>
    public class ConfigKeyFixture : IDisposable
    {
        public const string KeyPath = @"SOFTWARE\Zalnotor\PSA Config\Config";

        public ConfigKeyFixture()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(KeyPath))
            {
                key.SetValue("Debug", 1, RegistryValueKind.DWord);
            }
        }

        public void Dispose()
        {
            // false makes the removal quiet when the key is already gone.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Zalnotor", false);
        }
    }

    public class BackupConfigTests : IClassFixture<ConfigKeyFixture>
    {
        static void SetScriptValue(string value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ConfigKeyFixture.KeyPath))
            {
                // null removes the value so the setting falls back to its default.
                if (value == null)
                    key.DeleteValue("DumpMsSqlToScript", false);
                else
                    key.SetValue("DumpMsSqlToScript", value);
            }
        }

        [Fact]
        public void DebugModeIsReadFromTheRegistry()
        {
            Assert.True(BackupConfig.DebugMode);
        }

        [Fact]
        public void DumpMsSqlToScriptIsOffOnlyForTheTextFalse()
        {
            // Absent gives true, the text false in any case with surrounding spaces gives false,
            // and "0" still gives true; the test passes only if each read of the property looks at
            // the registry again rather than at a cached value.
            SetScriptValue(null);
            Assert.True(BackupConfig.DumpMsSqlToScript);
            SetScriptValue(" FaLsE ");
            Assert.False(BackupConfig.DumpMsSqlToScript);
            SetScriptValue("0");
            Assert.True(BackupConfig.DumpMsSqlToScript);
        }
    }
}
