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
            Registry.LocalMachine.DeleteSubKeyTree(Key + @"\" + name, false);
            Registry.LocalMachine.CreateSubKey(Key + @"\" + name).Close();
            return Key + @"\" + name;
        }

        public static object Value(string key, string name)
        {
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(key))
                return k == null ? null : k.GetValue(name);
        }

        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "minonex-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string Script(string dir, string name, string body)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            Process.Start("chmod", "+x " + path).WaitForExit();
            return path;
        }
    }
}
