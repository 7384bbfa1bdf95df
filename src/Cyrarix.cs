/*
 * Helper routines for a Windows Installer package. Two P/Invoke declarations read and write
 * session properties through an install handle. Three static methods work out folders in the
 * default-user profile. One method runs appcmd.exe to set the credentials of an IIS application
 * pool. Another decrypts the file name of the running package into server properties. The class
 * has no fields, so the methods share no state and need no particular order of calls.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.ServiceProcess;
using Microsoft.Win32;
using System.DirectoryServices;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Globalization;
using System.Security.Principal;



namespace MinoNex.Managed.Code
{
    public class Cyrarix
    {

        /// <summary>
        /// Writes a property into the installer session that hInstall identifies; the native return
        /// code tells success from failure.
        /// </summary>
        [DllImport("msi", CharSet = CharSet.Auto)]
        public static extern uint MsiSetProperty(IntPtr hInstall, string propName, string propValue);

        /// <summary>
        /// nBuffer is in/out: on input it gives the buffer size in characters, and on output the
        /// length of the value without its terminating null.
        /// </summary>
        [DllImport("msi", CharSet = CharSet.Auto)]
        public static extern uint MsiGetProperty(IntPtr hInstall, string propName,
        [Out] StringBuilder propValue, ref int nBuffer);

        // retrun the input string but reomve the last \
        public string RemoveLastBackslash(string stringIn)
        {
            // An empty input fails at the index step and a null one fails on Length; the catch
            // returns the input unchanged in both cases.
            try
            {
                string strResult = stringIn;
                // Only one trailing backslash is removed: "C:\dir\\" becomes "C:\dir\".
                string sZeichen = stringIn[stringIn.Length - 1].ToString(CultureInfo.InvariantCulture);
                if (String.CompareOrdinal(sZeichen, "\\") == 0)
                {
                    strResult = stringIn.Remove(stringIn.Length - 1, 1);
                }
                return strResult;
            }
            catch (Exception)
            {
                return stringIn;
            }
            
        }

        // retrun default user app data
        public static string GetDefaultUserAppDataFolder()
        {
            try
            {
                string data;
                // GetPathRoot keeps the drive root with its backslash, so "C:\Windows\system32"
                // gives "C:\", and the concatenation below needs no separator.
                string systemDrive = Path.GetPathRoot(Environment.SystemDirectory);

                OperatingSystem os = Environment.OSVersion;
                // Major version 6 and above uses the fixed profile layout; older systems build the
                // path from registry values.
                if (os.Version.Major < 6)
                {
                    RegistryKey shellFolderKey =
                        Registry.LocalMachine.OpenSubKey(
                            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders");
                    if (shellFolderKey == null)
                    {
                        return String.Empty;
                    }
                    // If the value is missing, GetValue returns null and ToString throws, so the
                    // catch turns this into an empty result.
                    data = shellFolderKey.GetValue(@"Common AppData").ToString();
                    shellFolderKey.Close();

                    RegistryKey profileListKey =
                        Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList");
                    if (profileListKey == null)
                    {
                        return String.Empty;
                    }
                    string defaultUserProfile = profileListKey.GetValue(@"DefaultUserProfile").ToString();
                    string allUsersProfile = profileListKey.GetValue(@"AllUsersProfile").ToString();
                    profileListKey.Close();
                    // Replacing the all-users profile path inside the common folder path moves it
                    // to the same relative location under the default-user profile.
                    data = data.Replace(allUsersProfile, defaultUserProfile);
                }
                else // Per the default NT profile setup in Windows Vista+
                {
                    data = systemDrive + @"Users\Default\AppData\Roaming\";
                }
                return data;
            }
            catch (Exception)
            {
                // Any failure gives an empty string, the same as a missing registry key, so
                // callers cannot tell the two apart.
                return "";
            }

        }
        // retrun default user desktop app data
        public static string GetDefaultUserDesktopFolder()
        {
            try
            {
                string data;
                string systemDrive = Path.GetPathRoot(Environment.SystemDirectory);

                OperatingSystem os = Environment.OSVersion;
                if (os.Version.Major < 6)
                {
                    RegistryKey shellFolderKey =
                        Registry.LocalMachine.OpenSubKey(
                            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders");
                    if (shellFolderKey == null)
                    {
                        return String.Empty;
                    }
                    // Same method as the app-data lookup, but starting from the common desktop
                    // folder.
                    data = shellFolderKey.GetValue(@"Common Desktop").ToString();
                    shellFolderKey.Close();

                    RegistryKey profileListKey =
                        Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList");
                    if (profileListKey == null)
                    {
                        return String.Empty;
                    }
                    string defaultUserProfile = profileListKey.GetValue(@"DefaultUserProfile").ToString();
                    string allUsersProfile = profileListKey.GetValue(@"AllUsersProfile").ToString();
                    profileListKey.Close();
                    data = data.Replace(allUsersProfile, defaultUserProfile);
                }
                else // Per the default NT profile setup in Windows Vista+
                {
                    data = systemDrive + @"Users\Default\Desktop\";
                }
                return data;
            }
            catch (Exception)
            {
                return "";
            }

        }

        /// <summary>
        /// Returns the default user's Start Menu Programs folder, ending in a backslash, using the
        /// same registry-or-fixed-path rule as the two folder methods above; it returns an empty
        /// string on any failure.
        /// </summary>
        public static string GetDefaultUserStartMenuProgramsFolder()
        {
            try
            {
                string data;
                string systemDrive = Path.GetPathRoot(Environment.SystemDirectory);

                OperatingSystem os = Environment.OSVersion;
                if (os.Version.Major < 6)
                {
                    RegistryKey shellFolderKey =
                        Registry.LocalMachine.OpenSubKey(
                            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders");
                    if (shellFolderKey == null)
                    {
                        return String.Empty;
                    }
                    // The common programs path is moved under the default-user profile by the
                    // replacement below.
                    data = shellFolderKey.GetValue(@"Common Programs").ToString();
                    shellFolderKey.Close();

                    RegistryKey profileListKey =
                        Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList");
                    if (profileListKey == null)
                    {
                        return String.Empty;
                    }
                    string defaultUserProfile = profileListKey.GetValue(@"DefaultUserProfile").ToString();
                    string allUsersProfile = profileListKey.GetValue(@"AllUsersProfile").ToString();
                    profileListKey.Close();
                    data = data.Replace(allUsersProfile, defaultUserProfile);
                }
                else // Per the default NT profile setup in Windows Vista+
                {
                    data = systemDrive+@"Users\Default\AppData\Roaming\Microsoft\Windows\Start Menu\Programs\"; 
                }
                return data;
            }
            catch (Exception)
            {
                return "";
            }

        }

        /// <summary>
        /// Returns appcmd's exit code when it is positive and 0 otherwise, so a negative exit code
        /// also counts as 0.
        /// </summary>
        public int SetIISAppPoolIdentity(string pathAppCmd, string appPool, string identity1, string identity2)
        {
            Process proc = null;
            // The password is decrypted before the try block, so a decryption failure reaches the
            // caller unwrapped.
            identity2 = Global.DecryptString(identity2);
            // {0} is the pool name and appears in both selectors; {1} and {2} are put inside
            // double quotes, and /commit:apphost writes the change to the applicationHost
            // configuration.
            var argument = string.Format("set config  -section:system.applicationHost/applicationPools /[name='{0}'].processModel.userName:\"{1}\" /[name='{0}'].processModel.password:\"{2}\" /commit:apphost"
                            , appPool,identity1, identity2);
            try
            {
                proc = new Process();
                // The folder and the file name are joined with a single backslash, so pathAppCmd
                // is expected without a trailing one.
                string filename = pathAppCmd + @"\appcmd.exe";
                if (!File.Exists(filename))
                {
                    throw new Exception(string.Format("File {0} not found!",filename));
                }
                proc.StartInfo.Arguments = argument;
                proc.StartInfo.FileName = filename;
                proc.StartInfo.CreateNoWindow = true;
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
                proc.Start();
                // The call blocks until appcmd exits, so ExitCode can be read safely afterwards.
                proc.WaitForExit();
                if (proc.ExitCode > 0)
                {
                    return proc.ExitCode;
                }
                return 0;

            }
            catch (Exception ex)
            {
                // The rethrown exception keeps only the message, not the original type or stack
                // trace.
                throw new Exception(ex.Message);
            }
            finally
            {
                if (proc != null)
                {
                    proc.Dispose();
                }
            }
        }
        //i'm chaning it to decrypt first and then check
        //if it has ";" , if it does, set tht property
        public static int CheckOriginalDatabasHasServerData(IntPtr hInstall)
        {

            // first decrypted the db name, get the servername and serveruser
            int outputLength = 256;
            System.Text.StringBuilder baseInstallerName = new System.Text.StringBuilder(outputLength);
            // This read has no retry, so a value of 256 characters or more does not arrive whole.
            MsiGetProperty(hInstall, "BaseInstallerName", baseInstallerName, ref outputLength);
            outputLength = 256;
            System.Text.StringBuilder originalDatabasePath = new System.Text.StringBuilder(outputLength);
            // ERROR_MORE_DATA (234) for a longer path: outputLength now holds its length, so a
            // buffer one larger takes the whole path.
            if (MsiGetProperty(hInstall, "OriginalDatabase", originalDatabasePath, ref outputLength) == 234)
            {
                originalDatabasePath = new System.Text.StringBuilder(++outputLength);
                MsiGetProperty(hInstall, "OriginalDatabase", originalDatabasePath, ref outputLength);
            }
            // Splitting on backslashes and taking the last part gives the bare file name of the
            // package that is running.
            string[] setFile = originalDatabasePath.ToString().Split(@"\".ToCharArray());
            string oldDatabaseName = setFile[setFile.Length - 1];
            try
            {
                // When the package still carries its base name, there is no encoded server data
                // and the method returns 1.
                if (String.CompareOrdinal(baseInstallerName.ToString(), oldDatabaseName) == 0)
                {
                    return 1;
                }
                // Removing the last four characters drops a four-character extension: "abc.msi"
                // becomes "abc". A name shorter than four characters throws here and gives 1.
                string cryptedData = oldDatabaseName.Remove(oldDatabaseName.Length - 4, 4);
                string decryptedData = Global.DecryptString(cryptedData);
                // Exactly one ';' is required: a decrypted "srv;user" sets CCSSERVERNAME to "srv"
                // and CCSSERVERUSER to "user", while "a;b;c" or a text with no separator returns
                // 1.
                if (decryptedData.Split(';').Length == 2)
                {
                    MsiSetProperty(hInstall, "CCSSERVERNAME", decryptedData.Split(';')[0]);
                    MsiSetProperty(hInstall, "CCSSERVERUSER", decryptedData.Split(';')[1]);
                    return 0;
                }
                else return 1;
            }
            catch (Exception)
            {
                // A failure in decryption or in handling the name is reported as 1, the same as
                // the "no server data" result.
                return 1;

            }

        }       

    }
}
