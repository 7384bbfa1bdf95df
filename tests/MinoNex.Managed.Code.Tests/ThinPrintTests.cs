/*
 * Unit tests drive the ThinPrint installer helpers against the HKLM registry, each test seeding
 * keys and values, calling one method, and checking its return code and what it left behind. The
 * shared-DLL tests follow reference counts in the 64-bit and Wow6432Node SharedDlls keys. The
 * device-setup and first-run tests pass a key template containing '#' with the printer name Lab1,
 * and the assertions expect '#' to become that name. The cleanup and first-run tests capture
 * printer commands with Journal and assert on the captured lines.
 */
using System.Linq;
using Microsoft.Win32;
using Xunit;
using static MinoNex.Managed.Code.Tests.TestSupport;

namespace MinoNex.Managed.Code.Tests
{
    public class ThinPrintSharedDllTests
    {
        /// <summary>
        /// Used here only as the value name under both SharedDlls keys.
        /// </summary>
        const string Dll = @"C:\Program Files\MinoNexTests\shared.dll";
        const string Key64 = @"SOFTWARE\Microsoft\Windows\CurrentVersion\SharedDlls";
        const string Key32 = @"Software\Wow6432Node\Microsoft\Windows\CurrentVersion\SharedDlls";

        /// <summary>
        /// Writes the reference count as a DWORD under HKLM, creating the key if needed, so each
        /// test sets its own starting counts.
        /// </summary>
        static void Count(string key, int count)
        {
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(key))
                k.SetValue(Dll, count, RegistryValueKind.DWord);
        }

        [Fact]
        public void DeleteOrReduceSharedDll64_reduces_or_removes_the_count_and_with_check64And32_the_other_key()
        {
            // With the check flag false, only the 64-bit count drops, from 3 to 2, and the 32-bit
            // count stays 1.
            Count(Key64, 3);
            Count(Key32, 1);

            Assert.Equal(0, ThinPrint.DeleteOrReduceSharedDll64(Dll, false));
            Assert.Equal(2, Value(Key64, Dll));
            Assert.Equal(1, Value(Key32, Dll));

            // With a count of 1 and the flag true, the 64-bit value is removed rather than set to
            // 0, and the 32-bit value of 1 is removed as well.
            Count(Key64, 1);
            Assert.Equal(0, ThinPrint.DeleteOrReduceSharedDll64(Dll, true));
            Assert.Null(Value(Key64, Dll));
            Assert.Null(Value(Key32, Dll));
        }

        [Fact]
        public void DeleteOrReduceSharedDll32_reduces_the_count_and_a_missing_key_gives_1()
        {
            Count(Key32, 3);
            Assert.Equal(0, ThinPrint.DeleteOrReduceSharedDll32(Dll));
            Assert.Equal(2, Value(Key32, Dll));

            // Key32 exists because it was written above, but Key64 may not, so its delete passes
            // false to avoid a missing-key exception.
            Registry.LocalMachine.DeleteSubKeyTree(Key32);
            Registry.LocalMachine.DeleteSubKeyTree(Key64, false);
            // With both keys gone, each method returns 1.
            Assert.Equal(1, ThinPrint.DeleteOrReduceSharedDll32(Dll));
            Assert.Equal(1, ThinPrint.DeleteOrReduceSharedDll64(Dll, false));
        }
    }

    public class ThinPrintDeviceSetupTests
    {
        [Fact]
        public void SetDeviceSetupSettings_deletes_and_writes_values_under_the_printers_key()
        {
            string key = NewKey(@"Printers\Lab1\Settings");
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(key, true))
            {
                k.SetValue("Old1", "a");
                k.SetValue("Old2", "b");
            }

            // Change entries are name#data#type separated by '|'. Old1 and Old2 are deleted, Port
            // and Copies are written, and the BINARY entry is not written, so only two values
            // remain.
            Assert.Equal(0, ThinPrint.SetDeviceSetupSettings(Key + @"\Printers\#\Settings", "Old1|Old2",
                "Port#FILE:#STRING|Copies#2#DWORD|Skipped#x#BINARY", "Lab1"));

            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(key))
            {
                Assert.Equal(new[] { "Copies", "Port" }, k.GetValueNames().OrderBy(n => n));
                Assert.Equal(RegistryValueKind.String, k.GetValueKind("Port"));
                Assert.Equal("FILE:", k.GetValue("Port"));
                Assert.Equal(RegistryValueKind.DWord, k.GetValueKind("Copies"));
                Assert.Equal(2, k.GetValue("Copies"));
            }
            // Old1 no longer exists, so the call returns 1 and Port keeps FILE:, which shows the
            // changes are not applied after a failed delete.
            Assert.Equal(1, ThinPrint.SetDeviceSetupSettings(Key + @"\Printers\#\Settings", "Old1", "Port#LPT1:#STRING", "Lab1"));
            Assert.Equal("FILE:", Value(key, "Port"));

            // An empty list of values to delete or to change is no error.
            Assert.Equal(0, ThinPrint.SetDeviceSetupSettings(Key + @"\Printers\#\Settings", "", "Port#LPT2:#STRING", "Lab1"));
            Assert.Equal("LPT2:", Value(key, "Port"));
            Assert.Equal(0, ThinPrint.SetDeviceSetupSettings(Key + @"\Printers\#\Settings", "Copies", "", "Lab1"));
            Assert.Null(Value(key, "Copies"));
        }
    }

    public class ThinPrintCleanupTests
    {
        /// <summary>
        /// The trailing backslash lets subkey names be appended directly.
        /// </summary>
        const string Monitors = @"SYSTEM\CurrentControlSet\Control\Print\Monitors\";

        [Fact]
        public void CleanupSystemBeforeInstallationWithoutUpgrade_deletes_gateway_printers_and_moves_monitor_ports_to_FILE()
        {
            // These keys register TPA1: as a ThinPrint Port name and tpc1: as a PrintToCloud port,
            // which the cleanup matches printer ports against.
            Registry.LocalMachine.CreateSubKey(@"Software\ThinPrint\TPAutoConnect").Close();
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(Monitors + @"ThinPrint Port\Portnamen"))
                k.SetValue("TPA1:", "");
            Registry.LocalMachine.CreateSubKey(Monitors + @"ThinPrint PrintToCloud\Ports\tpc1:").Close();

            // Arguments are name, port, driver triples: the gateway-driver printer is deleted, the
            // two on ThinPrint ports move to FILE:, and MnxC on LPT1: gets no command.
            using (Printers("MnxGw", "USB001", "TP Output Gateway", "MnxA", "TPA1:", "Driver A", "MnxB", "tpc1:", "Driver B", "MnxC", "LPT1:", "Driver C"))
            {
                // Mono has no system directory: the method stops at its file step and returns 1.
                string[] lines = Journal(() => Assert.Equal(1, ThinPrint.CleanupSystemBeforeInstallationWithoutUpgrade()));

                // Filtering on "\"Mnx" keeps only the commands that name the printers created
                // above.
                Assert.Equal(new[] { "PrintUIEntry /dl /q /n \"MnxGw\"", "PrintUIEntry /Xs /q /n \"MnxA\" PortName \"FILE:\"",
                    "PrintUIEntry /Xs /q /n \"MnxB\" PortName \"FILE:\"" }, lines.Where(line => line.Contains("\"Mnx")));
                Assert.Equal(0, Global.CheckIfLocalMachineRegKeyExists(@"Software\ThinPrint\TPAutoConnect"));
            }
            // Removes the monitor keys so later runs start from the same registry state.
            Registry.LocalMachine.DeleteSubKeyTree(Monitors + "ThinPrint Port");
            Registry.LocalMachine.DeleteSubKeyTree(Monitors + "ThinPrint PrintToCloud");
        }
    }

    public class ThinPrintFirstRunTests
    {
        /// <summary>
        /// Seeds the multi-string Name, an optional alternate value and the _Name string, and
        /// returns the key path.
        /// </summary>
        static string Settings(bool withAlternate)
        {
            string key = NewKey(@"Printers\Lab1\Settings");
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(key, true))
            {
                k.SetValue("Name", new[] { "Original" }, RegistryValueKind.MultiString);
                if (withAlternate) k.SetValue("DEFAULT ENGLISH", new[] { "English" }, RegistryValueKind.MultiString);
                k.SetValue("_Name", "first run");
            }
            return key;
        }

        [Fact]
        public void PreparePrinterForFirstRun_runs_rundll32_for_the_printer_and_restores_the_value()
        {
            string key = Settings(true);

            // The command template's '#' becomes Lab1. Afterward Name holds Original again and
            // _Name is gone.
            string[] lines = Journal(() => Assert.Equal(0, ThinPrint.PreparePrinterForFirstRun(Key + @"\Printers\#\Settings", "Name",
                "DEFAULT ENGLISH", "printui.dll,PrintUIEntry /e /n #", "Lab1")), "rundll32.exe");

            Assert.Equal(new[] { "rundll32.exe printui.dll,PrintUIEntry /e /n Lab1" }, lines);
            Assert.Equal(new[] { "Original" }, Value(key, "Name"));
            Assert.Null(Value(key, "_Name"));
        }

        [Fact]
        public void PreparePrinterForFirstRun_without_the_alternate_value_returns_1_and_starts_nothing()
        {
            string key = Settings(false);

            // Without the alternate value, the call returns 1, starts no process and leaves _Name
            // in place.
            Assert.Empty(Journal(() => Assert.Equal(1, ThinPrint.PreparePrinterForFirstRun(Key + @"\Printers\#\Settings", "Name",
                "DEFAULT ENGLISH", "printui.dll,PrintUIEntry /e /n #", "Lab1"))));
            Assert.Equal("first run", Value(key, "_Name"));
        }

        [Fact]
        public void PreparePrinterForFirstRun_restores_the_value_when_rundll32_cannot_start()
        {
            string key = Settings(true);
            string path = System.Environment.GetEnvironmentVariable("PATH");
            // Pointing PATH at another folder is meant to keep rundll32.exe from being found;
            // finally restores PATH for later tests.
            System.Environment.SetEnvironmentVariable("PATH", NewFolder());
            try
            {
                Assert.Equal(0, ThinPrint.PreparePrinterForFirstRun(Key + @"\Printers\#\Settings", "Name",
                    "DEFAULT ENGLISH", "printui.dll,PrintUIEntry /e /n #", "Lab1"));
            }
            finally
            {
                System.Environment.SetEnvironmentVariable("PATH", path);
            }
            // Even when the start fails, the call returns 0 and Name is restored.
            Assert.Equal(new[] { "Original" }, Value(key, "Name"));
        }
    }
}
