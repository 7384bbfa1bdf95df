/*
 * Tests the static helpers of Global against the real machine: registry values and keys under a
 * fresh test key, files and folders in a new temporary folder, child processes built from shell
 * scripts, a progress form, and HTTP calls to a local listener. Firewall rules are checked only by
 * the netsh command line that Journal collects. The helpers report success as 0 and failure as 1,
 * so each call is asserted on its return code and then on the state it leaves behind. The tests
 * share the registry and the journal, so they rely on running one at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using static MinoNex.Managed.Code.Tests.TestSupport;

namespace MinoNex.Managed.Code.Tests
{
    public class GlobalRegistryTests
    {
        [Fact]
        public void CreateRegistryKeyValue_writes_one_value_or_a_delimited_list_as_string_dword_binary_or_multistring()
        {
            // CreateRegistryKeyValue takes the full path with its hive prefix, while Value reads
            // the same key relative to LocalMachine.
            string key = NewKey("Create");
            string full = @"HKEY_LOCAL_MACHINE\" + key;

            Assert.Equal(0, Global.CreateRegistryKeyValue(full, "One", "1"));
            // With a delimiter, names and values are split in parallel, so "A;B" with "x;y" writes
            // A=x and B=y.
            Assert.Equal(0, Global.CreateRegistryKeyValue(full, "A;B", "x;y", ";"));
            // DWORD values read back as the integers 7 and 8.
            Assert.Equal(0, Global.CreateRegistryKeyValue(full, "D;E", "7;8", ";", "DWORD"));
            // Binary data is given as pairs of hex digits, so "0A1B" becomes the two bytes 0x0A
            // and 0x1B.
            Assert.Equal(0, Global.CreateRegistryKeyValue(full, "Bin", "0A1B", "", "binary"));
            // Each multistring value holds a one-element array, because the delimiter splits the
            // list across names, not inside one value.
            Assert.Equal(0, Global.CreateRegistryKeyValue(full, "M1;M2", "one;two", ";", "multistring"));

            Assert.Equal("1", Value(key, "One"));
            Assert.Equal("x", Value(key, "A"));
            Assert.Equal("y", Value(key, "B"));
            Assert.Equal(7, Value(key, "D"));
            Assert.Equal(8, Value(key, "E"));
            Assert.Equal(new byte[] { 0x0A, 0x1B }, Value(key, "Bin"));
            Assert.Equal(new[] { "one" }, Value(key, "M1"));
            Assert.Equal(new[] { "two" }, Value(key, "M2"));
        }

        [Fact]
        public void DeleteRegistryKeyValue_removes_one_value_or_a_delimited_list()
        {
            string key = NewKey("Delete");
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(key, true))
                foreach (string name in new[] { "A", "B", "C", "Keep" })
                    k.SetValue(name, name);

            Assert.Equal(0, Global.DeleteRegistryKeyValue(key, "A"));
            // This key has no hive prefix; the hive comes separately as "HKLM", and the delimiter
            // here is a pipe.
            Assert.Equal(0, Global.DeleteRegistryKeyValue(key, "B|C", "|", "HKLM"));

            Assert.Null(Value(key, "A"));
            Assert.Null(Value(key, "B"));
            Assert.Null(Value(key, "C"));
            Assert.Equal("Keep", Value(key, "Keep"));
        }

        [Fact]
        public void RemoveLocalMachineRegistryKey_removes_the_key_with_its_subkeys()
        {
            string key = NewKey("Remove");
            // Two nested levels, so the removal has to take the whole tree rather than only an
            // empty key.
            Registry.LocalMachine.CreateSubKey(key + @"\Sub\Deeper").Close();

            Assert.Equal(0, Global.RemoveLocalMachineRegistryKey(key));

            Assert.Null(Registry.LocalMachine.OpenSubKey(key));
        }
    }

    public class GlobalNativeRegistryTests
    {
        [Fact]
        public void CheckIfLocalMachineRegKeyExists_is_1_when_one_of_the_keys_is_there()
        {
            string key = NewKey("Exists");

            // The argument is a pipe-separated list of keys: the result is 1 if any one exists and
            // 0 if none does.
            Assert.Equal(1, Global.CheckIfLocalMachineRegKeyExists(Key + @"\Missing|" + key));
            Assert.Equal(0, Global.CheckIfLocalMachineRegKeyExists(Key + @"\Missing|" + Key + @"\Missing2"));
        }

        [Fact]
        public void GetLocalMachineRegKeyValue_reads_the_value_empty_or_null()
        {
            string key = NewKey("Read");
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(key, true))
            {
                k.SetValue("Path", @"C:\Program Files\MinoNex");
                k.SetValue("Blank", "");
            }

            Assert.Equal(@"C:\Program Files\MinoNex", Global.GetLocalMachineRegKeyValue(key, "Path"));
            // An existing but empty value comes back as the text "empty", which keeps it apart
            // from null for a missing value or key.
            Assert.Equal("empty", Global.GetLocalMachineRegKeyValue(key, "Blank"));
            Assert.Null(Global.GetLocalMachineRegKeyValue(key, "Missing"));
            Assert.Null(Global.GetLocalMachineRegKeyValue(Key + @"\Missing", "Path"));
        }
    }

    public class GlobalFileTests
    {
        [Fact]
        public void RenameFile_moves_a_read_only_file_over_an_existing_target()
        {
            string dir = NewFolder();
            string source = Path.Combine(dir, "old.txt"), target = Path.Combine(dir, "new.txt");
            File.WriteAllText(source, "source");
            // Both files are read-only, yet the call still succeeds and replaces the target.
            File.SetAttributes(source, FileAttributes.ReadOnly);
            File.WriteAllText(target, "target");
            File.SetAttributes(target, FileAttributes.ReadOnly);

            Assert.Equal(0, Global.RenameFile(source, target));

            Assert.False(File.Exists(source));
            Assert.Equal("source", File.ReadAllText(target));
            // The source is gone after the first call, so a second rename fails with 1.
            Assert.Equal(1, Global.RenameFile(source, target));
        }

        [Fact]
        public void DeleteFile_deletes_a_read_only_file()
        {
            string file = Path.Combine(NewFolder(), "ro.txt");
            File.WriteAllText(file, "x");
            File.SetAttributes(file, FileAttributes.ReadOnly);

            Assert.Equal(0, Global.DeleteFile(file));

            Assert.False(File.Exists(file));
        }

        [Fact]
        public void MoveDirectory_moves_the_folder_with_its_files()
        {
            string dir = NewFolder();
            string source = Path.Combine(dir, "from"), target = Path.Combine(dir, "to");
            Directory.CreateDirectory(source);
            File.WriteAllText(Path.Combine(source, "f.txt"), "x");

            Assert.Equal(0, Global.MoveDirectory(source, target));

            Assert.False(Directory.Exists(source));
            Assert.True(File.Exists(Path.Combine(target, "f.txt")));
        }

        [Fact]
        public void RemoveEmptyDirectory_removes_empty_folders_and_keeps_those_that_hold_a_file()
        {
            string dir = NewFolder();
            // "empty" holds only an empty subfolder, so it counts as empty and goes as a whole,
            // while "full" keeps its file and stays.
            Directory.CreateDirectory(Path.Combine(dir, "empty", "nested"));
            Directory.CreateDirectory(Path.Combine(dir, "full"));
            File.WriteAllText(Path.Combine(dir, "full", "f.txt"), "x");

            Assert.Equal(0, Global.RemoveEmptyDirectory(dir));

            Assert.False(Directory.Exists(Path.Combine(dir, "empty")));
            Assert.True(File.Exists(Path.Combine(dir, "full", "f.txt")));
        }
    }

    public class GlobalProcessTests
    {
        [Fact]
        public void LaunchAnExecutable_returns_the_exit_code_and_1_for_a_missing_program()
        {
            string dir = NewFolder();
            // The script exits with its first argument, so the return value shows whether the exit
            // code is passed through.
            Script(dir, "code.sh", "exit $1");

            Assert.Equal(3, Global.LaunchAnExecutable(dir, "code.sh", "3"));
            Assert.Equal(0, Global.LaunchAnExecutable(dir, "code.sh", "0"));
            // A program that does not exist gives 1, the same value as an exit code of 1.
            Assert.Equal(1, Global.LaunchAnExecutable(dir, "missing.sh"));
        }

        [Fact]
        public void TerminateProcess_ends_the_processes_of_that_name()
        {
            // A random name, so that only the process started here matches.
            string name = "ca" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string program = Path.Combine(NewFolder(), name);
            // A copy of sleep under that name gives a process that runs for 60 seconds unless it
            // is ended.
            File.Copy("/bin/sleep", program);
            Process.Start("chmod", "+x " + program).WaitForExit();
            Process process = Process.Start(program, "60");

            Assert.Equal(0, new Global().TerminateProcess(name));

            // Allows the ended process up to five seconds to exit.
            Assert.True(process.WaitForExit(5000));
        }

        [Fact]
        public void EnableService_returns_1_when_the_service_fails_to_start()
        {
            // No service of that name is expected, so starting it fails and the call gives 1.
            Assert.Equal(1, Global.EnableService("MinoNexMissingService", 2, true));
        }
    }

    public class GlobalTextTests
    {
        [Fact]
        public void CompareVersion_orders_dotted_comma_and_hex_forms()
        {
            // Fields are compared as numbers from left to right; here the third field decides,
            // since 3 < 4, so the result is -1.
            Assert.Equal(-1, Global.CompareVersion("1.2.3.4", "1.2.4.0"));
            // The first field decides, since 2 > 1, and the shorter forms need not have four
            // fields.
            Assert.Equal(1, Global.CompareVersion("2.0", "1.9"));
            // Commas are read as dots, so the two forms are equal.
            Assert.Equal(0, Global.CompareVersion("1,2,3,4", "1.2.3.4"));
            // #x form: four little-endian 16-bit words, the major version last.
            Assert.Equal(0, Global.CompareVersion("#x0400030002000100", "1.2.3.4"));
            // Text that is not a version ranks above a real version.
            Assert.Equal(1, Global.CompareVersion("not a version", "1.0"));
        }

        [Fact]
        public void EncryptPassword_is_empty_for_empty_and_stable_for_the_same_password()
        {
            // An empty password gives an empty string rather than an encrypted form of nothing.
            Assert.Equal(string.Empty, Global.EncryptPassword(""));
            string once = Global.EncryptPassword("Secret1");
            // The result depends only on the password: repeated calls agree and a different
            // password gives a different result.
            Assert.Equal(once, Global.EncryptPassword("Secret1"));
            Assert.NotEqual(once, Global.EncryptPassword("Secret2"));
        }

        [Fact]
        public void DecryptString_reverses_EncryptString()
        {
            string encrypted = Global.EncryptString("srv;usr");

            // The encrypted text differs from the plain text, and DecryptString restores it
            // exactly.
            Assert.NotEqual("srv;usr", encrypted);
            Assert.Equal("srv;usr", Global.DecryptString(encrypted));
        }
    }

    public class GlobalProgramTests
    {
        [Fact]
        public void AddFirewallPortException_and_RemoveFirewallException_run_netsh_with_the_stripped_rule()
        {
            // Quotes are dropped from every argument; the port, direction and protocol also lose
            // their spaces, so " 8080 " becomes 8080 and "i n" becomes in, while the rule name
            // keeps its inner space.
            Assert.Equal(new[] { "Netsh.exe Advfirewall Firewall add Rule Name=Web Rule Dir=in action=allow protocol=TCP localport=8080" },
                Journal(() => Assert.Equal(0, Global.AddFirewallPortException("Web \"Rule\"", " 8080 ", "i n", "allow\"", "TCP"))));
            Assert.Equal(new[] { "Netsh.exe Advfirewall Firewall delete Rule Name=Web Rule" },
                Journal(() => Assert.Equal(0, Global.RemoveFirewallException("Web Rule"))));
        }

        [Fact]
        public void ExecuteCommandAndRunProgress_shows_the_title_and_message_until_the_command_has_ended()
        {
            // long.sh sleeps two seconds and then writes its arguments to done, so that file
            // appears only once the command has finished.
            string dir = NewFolder(), done = Path.Combine(dir, "done");
            Script(dir, "long.sh", "sleep 2; echo \"$*\" > " + done);
            // Set on the watcher thread and read only after Join.
            string shown = null, apartment = null, disposedOn = null;
            var watcher = new Thread(() =>
            {
                // Polls every 50 ms for up to 100 rounds, about five seconds, until a visible form
                // titled "Installing" has been seen.
                for (int i = 0; i < 100 && shown == null; i++, Thread.Sleep(50))
                    foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
                        if (form.Visible && form.Text == "Installing")
                        {
                            // Records the title and then the text of each label, in the order of
                            // the form's controls.
                            shown = form.Text + "|" + string.Join("|", form.Controls.OfType<Label>().Select(label => label.Text));
                            // Records the name of the thread that disposes the form.
                            form.Disposed += delegate { disposedOn = Thread.CurrentThread.Name; };
                            // Invoke runs the delegate on the form's own thread, so this reports
                            // that thread's apartment, not the watcher's.
                            apartment = form.Invoke(new Func<ApartmentState>(() => Thread.CurrentThread.GetApartmentState())).ToString();
                        }
            });
            watcher.Start();

            // The script path is joined with a backslash, as it would be on Windows.
            new Global().ExecuteCommandAndRunProgress(dir + @"\long.sh", "a b", "Installing", "Please wait");

            // The file holds the arguments, so the command ran to its end before the call
            // returned.
            Assert.Equal("a b\n", File.ReadAllText(done));
            // Waiting for the watcher makes the values it set visible here.
            watcher.Join();
            Assert.Equal("Installing|Please wait", shown);
            // The form lives on its own STA thread and is closed there, not from the calling thread.
            Assert.Equal("STA", apartment);
            Assert.Equal("ProgressThread", disposedOn);
        }

        [Fact]
        public void GetUrlResponse_gives_OK_or_BadRequest_and_sends_the_credentials()
        {
            // Binding to port 0 lets the system pick a free port, which is released at once and
            // reused in the listener's prefix.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string prefix = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            // Only /secure asks for Basic authentication, so credentials can arrive only with that
            // request.
            listener.AuthenticationSchemeSelectorDelegate = request =>
                request.Url.AbsolutePath == "/secure" ? AuthenticationSchemes.Basic : AuthenticationSchemes.Anonymous;
            listener.Start();
            string credentials = null;
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    // GetContext throws once the listener is closed, which ends the thread.
                    try { context = listener.GetContext(); } catch (Exception) { return; }
                    var identity = context.User == null ? null : (HttpListenerBasicIdentity)context.User.Identity;
                    if (identity != null) credentials = identity.Name + ":" + identity.Password;
                    // /missing answers 404 and everything else 200; GetUrlResponse reports the 404
                    // as "BadRequest".
                    context.Response.StatusCode = context.Request.Url.AbsolutePath == "/missing" ? 404 : 200;
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();

            try
            {
                Assert.Equal("OK", Global.GetUrlResponse(prefix + "page", null, null));
                Assert.Equal("BadRequest", Global.GetUrlResponse(prefix + "missing", null, null));
                // Given a user and password, the client answers the Basic challenge, and the
                // listener records what it received.
                Assert.Equal("OK", Global.GetUrlResponse(prefix + "secure", "installer", "s3cret"));
                Assert.Equal("installer:s3cret", credentials);
            }
            finally
            {
                // Closing stops the listener even when an assertion fails, so the background
                // thread leaves its loop.
                listener.Close();
            }
        }
    }
}
