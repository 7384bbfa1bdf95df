/*
 * Tests Printing by the PrintUIEntry and AddPrinter lines that Journal collects while each call
 * runs. Printer tests work on the MnxA and MnxB queues made by TestSupport.Printers, which exist
 * only inside their using block. Calls report 0 on success, 1 when printui fails, and an exception
 * for a bad security descriptor.
 */
using System;
using Microsoft.Win32;
using Xunit;
using static MinoNex.Managed.Code.Tests.TestSupport;

namespace MinoNex.Managed.Code.Tests
{
    public class PrintingCommandTests
    {
        [Fact]
        public void SetPrinterOnline_clears_the_offline_attribute_of_the_quoted_printer_or_gives_1_when_printui_fails()
        {
            // The printer name is wrapped in double quotes, which keeps a name with a space, such
            // as "Lab 1", whole.
            Assert.Equal(new[] { "PrintUIEntry /Xs /q /n \"Lab 1\" attributes -WorkOffline" },
                Journal(() => Assert.Equal(0, Printing.SetPrinterOnline("Lab 1"))));
            // With an empty printer name printui fails, and that failure is returned as 1.
            Assert.Equal(1, Printing.SetPrinterOnline(""));
        }

        [Fact]
        public void AttachPrinterToPort_sets_the_port_name_of_the_printer_or_gives_1_when_printui_fails()
        {
            Assert.Equal(new[] { "PrintUIEntry /Xs /q /n \"Lab 1\" PortName \"FILE:\"" },
                Journal(() => Assert.Equal(0, Printing.AttachPrinterToPort("FILE:", "Lab 1"))));
            // An empty port name makes printui fail in the same way.
            Assert.Equal(1, Printing.AttachPrinterToPort("", "Lab 1"));
        }

        [Fact]
        public void ExecutePrintUICommand_turns_the_placeholder_into_double_quotes()
        {
            Assert.Equal(new[] { "PrintUIEntry /dl /n \"Lab 1\"" },
                Journal(() => Assert.Equal(0, Printing.ExecutePrintUICommand("/dl /n 'Lab 1'", "'"))));
        }
    }

    public class PrintingPrinterTests
    {
        [Fact]
        public void DeletePrinterByDriverName_and_ByPortName_delete_only_the_printers_that_match()
        {
            // Triples of printer name, port and driver.
            using (Printers("MnxA", "MNX1:", "Driver A", "MnxB", "MNX2:", "Driver B"))
            {
                Assert.Equal(new[] { "PrintUIEntry /dl /q /n \"MnxA\"" },
                    Journal(() => Assert.Equal(0, Printing.DeletePrinterByDriverName("Driver A"))));
                Assert.Equal(new[] { "PrintUIEntry /dl /q /n \"MnxB\"" },
                    Journal(() => Assert.Equal(0, Printing.DeletePrinterByPortName("MNX2:"))));
                // The port match is case-sensitive: "mnx2:" finds no printer on "MNX2:", so no
                // command runs at all.
                Assert.Empty(Journal(() => Printing.DeletePrinterByPortName("mnx2:")));
            }
        }

        [Fact]
        public void ChangeNativePrinterPortsByMonitorRegKey_moves_printers_on_ports_read_as_subkeys_or_values()
        {
            // Mono's store gives subkey names back lowercased.
            string monitor = NewKey(@"Monitor\Ports");
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(monitor, true))
            {
                // MNX1: is a value of the monitor key and mnx2: is a subkey, written in lowercase
                // to match how its name comes back.
                k.SetValue("MNX1:", "");
                k.CreateSubKey("mnx2:").Close();
            }
            using (Printers("MnxA", "MNX1:", "Driver A", "MnxB", "mnx2:", "Driver B"))
            {
                // With only the first flag set, only subkey names count as ports, so MnxB on mnx2:
                // alone is moved to FILE:.
                Assert.Equal(new[] { "PrintUIEntry /Xs /q /n \"MnxB\" PortName \"FILE:\"" },
                    Journal(() => Assert.Equal(0, Printing.ChangeNativePrinterPortsByMonitorRegKey(monitor, "FILE:", true, false))));
                // With only the second flag set, only value names count, so MnxA on MNX1: alone is
                // moved.
                Assert.Equal(new[] { "PrintUIEntry /Xs /q /n \"MnxA\" PortName \"FILE:\"" },
                    Journal(() => Assert.Equal(0, Printing.ChangeNativePrinterPortsByMonitorRegKey(monitor, "FILE:", false, true))));
            }
        }

        [Fact]
        public void SetAllPrintersOnline_sets_each_installed_printer_online()
        {
            using (Printers("MnxA", "MNX1:", "Driver A", "MnxB", "MNX2:", "Driver B"))
            {
                // Contains rather than Equal, because every installed printer gets its own line
                // and their order is not asserted.
                string[] lines = Journal(() => Assert.Equal(0, Printing.SetAllPrintersOnline()));
                Assert.Contains("PrintUIEntry /Xs /q /n \"MnxA\" attributes -WorkOffline", lines);
                Assert.Contains("PrintUIEntry /Xs /q /n \"MnxB\" attributes -WorkOffline", lines);
            }
        }

        [Fact]
        public void CreatePrinterObject_adds_the_printer_with_or_without_a_security_descriptor()
        {
            string[] lines = Journal(() =>
            {
                Assert.Equal(0, Printing.CreatePrinterObject("Driver A", "winprint", "FILE:", "Lab 1"));
                // The fifth argument is the SDDL descriptor and the sixth is the comment.
                Assert.Equal(0, Printing.CreatePrinterObject("Driver A", "winprint", "FILE:", "Lab 2",
                    "O:BAG:SYD:PAI(A;OICI;GA;;;BA)(A;;0x1f01ff;;;S-1-5-18)", "Front desk"));
            });

            // Without a descriptor the printer is added with security=no, and its handle is closed
            // next.
            Assert.Equal("AddPrinter name=Lab 1 port=FILE: driver=Driver A processor=winprint comment= security=no", lines[0]);
            Assert.Equal("ClosePrinter Lab 1", lines[1]);
            Assert.Equal("AddPrinter name=Lab 2 port=FILE: driver=Driver A processor=winprint comment=Front desk security=yes", lines[2]);
            // A descriptor that is not valid SDDL throws "Invalid parameter".
            Assert.Equal("Invalid parameter", Assert.Throws<Exception>(() =>
                Printing.CreatePrinterObject("Driver A", "winprint", "FILE:", "Lab 3", "all users may print")).Message);
        }
    }
}
