/*
 * Shared helpers for the tests: scratch registry keys under one root, temporary folders,
 * executable shell scripts, printer setups that undo themselves, and a reader for the journal
 * file. Journal notes the file's length before running the action and returns only the lines added
 * after that point, so lines from earlier tests are skipped. Printers returns an object whose
 * Dispose deletes the queues and registry keys it made.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

// The registry, the journal and the printers are shared by the whole machine: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MinoNex.Managed.Code.Tests
{
    static class TestSupport
    {
        public const string Key = @"SOFTWARE\MinoNexTests";

        // A fresh key under HKEY_LOCAL_MACHINE\SOFTWARE\MinoNexTests, written to Mono's store when closed.
        public static string NewKey(string name)
        {
            // Deletes any earlier copy first, without error when there is none, so the key starts
            // empty.
            Registry.LocalMachine.DeleteSubKeyTree(Key + @"\" + name, false);
            Registry.LocalMachine.CreateSubKey(Key + @"\" + name).Close();
            return Key + @"\" + name;
        }

        public static object Value(string key, string name)
        {
            // A missing key gives null, just like a missing value.
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(key))
                return k == null ? null : k.GetValue(name);
        }

        public static string NewFolder()
        {
            // Eight hex characters of a new GUID keep folder names apart between tests.
            string dir = Path.Combine(Path.GetTempPath(), "minonex-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // The lines that the stand-ins in stubs/ write to their journal while the action runs, and
        // until one of them starts with waitFor, for a program that is still starting.
        public static string[] Journal(Action action, string waitFor = null)
        {
            string path = Environment.GetEnvironmentVariable("STUBS_JOURNAL");
            path = string.IsNullOrEmpty(path) ? "/tmp/stubs-journal.log" : path;
            // Only bytes past this offset were written during the action; a file that does not
            // exist yet counts as length 0.
            long start = File.Exists(path) ? new FileInfo(path).Length : 0;
            action();
            for (int wait = 0; ; wait++)
            {
                string[] lines = new string[0];
                if (File.Exists(path))
                    using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        stream.Seek(start, SeekOrigin.Begin);
                        // Empty entries are dropped, so the trailing newline adds no blank line.
                        lines = new StreamReader(stream).ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    }
                // Without waitFor it returns at once; otherwise it polls every 100 ms for up to
                // 100 rounds, about ten seconds, then returns whatever is there.
                if (waitFor == null || wait == 100 || Array.Exists(lines, line => line.StartsWith(waitFor)))
                    return lines;
                System.Threading.Thread.Sleep(100);
            }
        }

        // CUPS printers (the printer list under Mono) with the Port and Printer Driver values that Windows keeps.
        public static IDisposable Printers(params string[] namePortDriver)
        {
            for (int i = 0; i < namePortDriver.Length; i += 3)
            {
                // -E enables the queue, and its device is /dev/null, so nothing is printed.
                Run("lpadmin", "-p " + namePortDriver[i] + " -E -v file:///dev/null");
                using (RegistryKey k = Registry.LocalMachine.CreateSubKey(PrintersKey + namePortDriver[i]))
                {
                    k.SetValue("Port", namePortDriver[i + 1]);
                    k.SetValue("Printer Driver", namePortDriver[i + 2]);
                }
            }
            return new Removal(() =>
            {
                for (int i = 0; i < namePortDriver.Length; i += 3)
                {
                    Run("lpadmin", "-x " + namePortDriver[i]);
                    // false means a key that is already gone is not an error.
                    Registry.LocalMachine.DeleteSubKeyTree(PrintersKey + namePortDriver[i], false);
                }
            });
        }

        const string PrintersKey = @"SYSTEM\CurrentControlSet\Control\Print\Printers\";

        class Removal : IDisposable
        {
            readonly Action remove;
            public Removal(Action remove) { this.remove = remove; }
            public void Dispose() { remove(); }
        }

        static void Run(string program, string arguments)
        {
            Process process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false });
            process.WaitForExit();
            // A failed setup command fails the test right there, before the code under test runs.
            Assert.Equal(0, process.ExitCode);
        }

        public static string Script(string dir, string name, string body)
        {
            string path = Path.Combine(dir, name);
            // The shebang line lets the file run with /bin/sh once chmod marks it executable.
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            Run("chmod", "+x " + path);
            return path;
        }
    }
}
