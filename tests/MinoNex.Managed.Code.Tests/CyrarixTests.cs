/*
 * Exercises three parts of Cyrarix: trimming one trailing backslash, reading a server and user out
 * of the installer's file name through MSI session properties, and setting an IIS application pool
 * identity by running appcmd. The session test checks its results by reading properties back with
 * MsiGetProperty. The IIS test checks the command line collected by TestSupport.Journal, and the
 * message of the exception thrown when appcmd.exe is not in the given folder.
 */
using Xunit;

namespace MinoNex.Managed.Code.Tests
{
    public class CyrarixTests
    {
        [Fact]
        public void RemoveLastBackslash_drops_one_trailing_backslash_and_keeps_empty_or_null()
        {
            var cyrarix = new Cyrarix();
            // Only one backslash is removed, so a path ending in two keeps one, and a path without
            // one comes back unchanged.
            Assert.Equal(@"C:\Temp\", cyrarix.RemoveLastBackslash(@"C:\Temp\\"));
            Assert.Equal(@"C:\Temp", cyrarix.RemoveLastBackslash(@"C:\Temp"));
            Assert.Equal("", cyrarix.RemoveLastBackslash(""));
            Assert.Null(cyrarix.RemoveLastBackslash(null));
        }
    }

    public class CyrarixSessionTests
    {
        /// <summary>
        /// Every call in the session test uses this same nonzero handle, so a property set in one
        /// step can be read back in the next.
        /// </summary>
        static readonly System.IntPtr Session = new System.IntPtr(1);

        static string Property(string name)
        {
            // The capacity and the length passed by ref are kept equal, at 256 characters.
            var value = new System.Text.StringBuilder(256);
            int length = 256;
            Cyrarix.MsiGetProperty(Session, name, value, ref length);
            return value.ToString();
        }

        [Fact]
        public void CheckOriginalDatabasHasServerData_sets_server_and_user_from_a_renamed_installer()
        {
            Cyrarix.MsiSetProperty(Session, "BaseInstallerName", "Setup.msi");
            Cyrarix.MsiSetProperty(Session, "OriginalDatabase", @"C:\Downloads\Setup.msi");
            Cyrarix.MsiSetProperty(Session, "CCSSERVERNAME", "");
            // When the file name equals BaseInstallerName it carries no data, so the call returns
            // 1 and CCSSERVERNAME stays empty.
            Assert.Equal(1, Cyrarix.CheckOriginalDatabasHasServerData(Session));
            Assert.Equal("", Property("CCSSERVERNAME"));

            // Here the file name is the encrypted form of "srv;usr", which yields 0 and is split
            // at the semicolon into server and user.
            Cyrarix.MsiSetProperty(Session, "OriginalDatabase", @"C:\Downloads\" + Global.EncryptString("srv;usr") + ".msi");
            Assert.Equal(0, Cyrarix.CheckOriginalDatabasHasServerData(Session));
            Assert.Equal("srv", Property("CCSSERVERNAME"));
            Assert.Equal("usr", Property("CCSSERVERUSER"));
        }
    }

    public class CyrarixIisTests
    {
        [Fact]
        public void SetIISAppPoolIdentity_runs_appcmd_with_the_decrypted_password_or_names_the_missing_file()
        {
            // Five levels up from the test output folder, the stubs folder holds the appcmd.exe
            // that the call looks for.
            string folder = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs");

            // The password reaches appcmd decrypted, while the pool and user names are placed into
            // the processModel settings as given.
            Assert.Equal(new[] { @"appcmd.exe set config -section:system.applicationHost/applicationPools /[name=Pool1].processModel.userName:DOM\svc /[name=Pool1].processModel.password:pa55 /commit:apphost" },
                TestSupport.Journal(() => Assert.Equal(0, new Cyrarix().SetIISAppPoolIdentity(folder, "Pool1", @"DOM\svc", Global.EncryptString("pa55")))));
            // The message joins the folder and the file name with a backslash, even for a
            // Unix-style folder.
            Assert.Equal(@"File /tmp\appcmd.exe not found!", Assert.Throws<System.Exception>(() =>
                new Cyrarix().SetIISAppPoolIdentity("/tmp", "Pool1", "svc", Global.EncryptString("pa55"))).Message);
        }
    }
}
