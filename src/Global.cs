using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Threading;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.DirectoryServices;
using System.Security;
using System.Runtime.Remoting.Metadata.W3cXsd2001;


// <summary>
//   User-defined custom actions.
// </summary>
namespace MinoNex.Managed.Code
{
    /// <summary>
    ///   Import external library functions
    /// </summary>
    public class Global
    {
        /// <summary>
        /// Service flags.
        /// </summary>
        private const uint SC_MANAGER_CONNECT = 0x0001;
        private const uint SERVICE_CHANGE_CONFIG = 0x0002;
        private const uint STANDARD_RIGHTS_WRITE = 0x00020000;
        private const uint SERVICE_NO_CHANGE = 0xffffffff;

        [DllImport("advapi32.dll", EntryPoint = "OpenSCManager", SetLastError = true)]
        private static extern IntPtr OpenSCManager(string lpMachineName, string lpDatabaseName, uint dwDesiredAccess);

        [DllImport("advapi32.dll", EntryPoint = "OpenService", SetLastError = true)]
        private static extern IntPtr OpenService(
            IntPtr hSCManager,
            string lpServiceName,
            uint dwDesiredAccess);

        [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig", SetLastError = true)]
        private static extern bool ChangeServiceConfig(IntPtr hService, uint dwServiceType, uint dwStartType, uint dwErrorControl, string lpBinaryPathName,
                                                       string lpLoadOrderGroup, IntPtr lpdwTagId, string lpDependencies, string lpServiceStartName, string lpPassword,
                                                       string lpDisplayName);

        [DllImport("advapi32.dll", EntryPoint = "CloseServiceHandle", SetLastError = true)]
        private static extern bool CloseServiceHandle(IntPtr hSCObject);




        [DllImport("advapi32.dll", EntryPoint = "RegDeleteKeyEx", SetLastError = true)]
        public static extern int RegDeleteKeyEx(UIntPtr hKey, string lpSubKey, uint samDesired, uint Reserved);

        public static uint KEY_WOW64_64KEY = 0x0100;
        public static uint KEY_WOW64_32KEY = 0x0200;
        public static uint KEY_READ = 0x20019;


        [DllImport("advapi32.dll", EntryPoint = "RegOpenKeyExW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int RegOpenKeyExW(
            UIntPtr hKey,
            string subKey,
            uint options,
            uint samDesired,
            out UIntPtr phkResult
            );

        public static UIntPtr HKEY_LOCAL_MACHINE = new UIntPtr(0x80000002u);
        public static UIntPtr HKEY_CURRENT_USER = new UIntPtr(0x80000001u);

        public static string SERVER_NOT_FOUNT_MSG_CAPTION = "Web Server Not Found";
        public static string SERVER_NOT_FOUNT_MSG = "The specified Web server could not be contacted!";


        [DllImport("advapi32.dll", EntryPoint = "RegQueryValueExW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int RegQueryValueEx(
            UIntPtr hKey,
            string lpValueName,
            IntPtr lpReserved,
            out UInt32 lpType,
            StringBuilder lpData,
            ref uint lpcbData);

        [DllImport("advapi32.dll", EntryPoint = "RegCloseKey", SetLastError = true)]
        public static extern int RegCloseKey(UIntPtr hKey);

        internal enum RType : int
        {
            RegNone = 0,
            RegSz = 1,
            RegExpandSz = 2,
            RegMultiSz = 7,
            RegBinary = 3,
            RegDword = 4,
            RegQword = 11,
            RegQwordLittleEndian = 11,
            RegDwordLittleEndian = 4,
            RegDwordBigEndian = 5,
            RegLink = 6,
            RegResourceList = 8,
            RegFullResourceDescriptor = 9,
            RegResourceRequirementsList = 10,
        }

        public static int CreateRegistryKeyValue(string regKey, string names, string values, string delimitter = "", string type = "string")
        {
            RegistryValueKind valKind = RegistryValueKind.Unknown;
            switch (type.ToLower())
            {
                case "dword": valKind = RegistryValueKind.DWord; break;
                case "string": valKind = RegistryValueKind.String; break;
                case "binary": valKind = RegistryValueKind.Binary; break;
                case "multistring": valKind = RegistryValueKind.MultiString; break;
                default: valKind = RegistryValueKind.Unknown; break;
            }
            try
            {
                string[] name = names.Split(new string[] { delimitter }, StringSplitOptions.None);
                string[] value = values.Split(new string[] { delimitter }, StringSplitOptions.None);
                if (!String.IsNullOrEmpty(delimitter))
                {
                    for (int i = 0; i < name.Length; i++)
                    {
                        Registry.SetValue(regKey, name[i], RegistryValue(value[i], valKind), valKind);

                    }

                }
                else
                {
                    Registry.SetValue(regKey, names, RegistryValue(values, valKind), valKind);
                }

                return 0;
            }
            catch (Exception exception)
            {
                throw new Exception(exception.Message);
            }
        }

        // A binary value is given as hex digits, e.g. 0A1B, and a multi-string value as its one string.
        private static object RegistryValue(string value, RegistryValueKind valKind)
        {
            switch (valKind)
            {
                case RegistryValueKind.Binary: return SoapHexBinary.Parse(value).Value;
                case RegistryValueKind.MultiString: return new string[] { value };
                default: return value;
            }
        }

        public static int DeleteRegistryKeyValue(string regKey, string values, string delimitter = "", string baseKey = "hklm")
        {
            RegistryKey baseRegistryKey;
            switch (baseKey.ToLower())
            {
                case "hklm": baseRegistryKey = Registry.LocalMachine; break;
                case "hkcu": baseRegistryKey = Registry.CurrentUser; break;
                case "hkcr": baseRegistryKey = Registry.ClassesRoot; break;
                case "hku": baseRegistryKey = Registry.Users; break;
                case "hkcc": baseRegistryKey = Registry.CurrentConfig; break;
                default: baseRegistryKey = Registry.LocalMachine; break;
            }

            RegistryKey subKey = null;
            try
            {
                subKey = baseRegistryKey.OpenSubKey(regKey, true);
                if (!String.IsNullOrEmpty(delimitter))
                {
                    foreach (string name in values.Split(new string[] { delimitter }, StringSplitOptions.None))
                    {
                        subKey.DeleteValue(name);

                    }
                }
                else
                {
                    subKey.DeleteValue(values);
                }
                return 0;
            }
            catch (Exception exception)
            {
                throw new Exception(exception.Message);
            }
            finally
            {
                if (subKey != null)
                {
                    subKey.Close();
                }
                baseRegistryKey.Close();
            }
        }

        public static int RemoveLocalMachineRegistryKey(string regKey)
        {
            try
            {
                Registry.LocalMachine.DeleteSubKeyTree(regKey);
                return 0;
            }
            catch (Exception exception)
            {
                throw new Exception(exception.Message);
            }
        }

        public static int CheckIfLocalMachineRegKeyExists(string regKey)
        {
            string[] regKeys = regKey.Split('|');
            UIntPtr registyKeyOut = UIntPtr.Zero;
            try
            {
                foreach (string rKey in regKeys)
                {
                    try
                    {
                        RegOpenKeyExW(HKEY_LOCAL_MACHINE, rKey, 0, KEY_READ | KEY_WOW64_64KEY, out registyKeyOut);
                        if (registyKeyOut != UIntPtr.Zero) { return 1; }
                    }
                    catch
                    {
                        continue;
                    }
                    finally
                    {
                        RegCloseKey(registyKeyOut);
                    }

                }
                return 0;
            }
            catch {return 1;}
        }

        // Function to check valud of registry key on local maceine
        // Created to avoid exception of 32 bit installer checking 64 bit registry key
        // and to check 'REG_SZ' empty registry keys also
        // Function Input = RegKey and value name     eg- GetLocalMachineRegKeyValue("SOFTWARE\python", "");
        // Function output = registry value or null
        public static string GetLocalMachineRegKeyValue(string regKey, string value)
        {
            UIntPtr hkeyOut = UIntPtr.Zero;
            try
            {
                uint size = 1024;
                UInt32 val;
                StringBuilder keyValue = new StringBuilder((int)size);

                string result = null;
                RegOpenKeyExW(HKEY_LOCAL_MACHINE, regKey, 0, KEY_READ | KEY_WOW64_64KEY, out hkeyOut);
                if (RegQueryValueEx(hkeyOut, value, IntPtr.Zero, out val, keyValue, ref size) == 0){
                    result = keyValue.ToString();
                }
                return result == "" ? "empty" : result;
            }
            catch { return null; }
            finally
            {
                RegCloseKey(hkeyOut);
            }
        }

        // <summary>
        // RenameFile - Rename the specified file.
        // </summary>
        // <param name="filenameOld"> - Rename file from name.</param>
        // <param name="filenameNew"> - Rename file to this new name.</param>
        // <return value="0: If the file is renamed.
        // 1: If the file is not found."></return>
        public static int RenameFile(string filenameOld, string filenameNew)
        {
            try
            {
                if (!File.Exists(filenameOld))
                {
                    return 1;
                }
                else
                {
                    FileAttributes oldAttrs = File.GetAttributes(filenameOld);
                    if ((oldAttrs & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                    {
                        File.SetAttributes(filenameOld, FileAttributes.Normal);
                    }
                    if (File.Exists(filenameNew))
                    {
                        FileAttributes newAttrs = File.GetAttributes(filenameNew);
                        if ((newAttrs & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                        {
                            File.SetAttributes(filenameNew, FileAttributes.Normal);
                        }
                        File.Delete(filenameNew);
                    }

                    File.Move(filenameOld, filenameNew);
                    return 0;
                }
            }
            catch (Exception exception)
            {
                throw new Exception(exception.Message);
            }
        }

        // <summary>
        // DeleteFile - Deletes the specified file.
        // </summary>
        // <param name="filename"> - File to be deleted.</param>
        // <return value="0: If the file is deleted."></return>
        public static int DeleteFile(string filename)
        {
            try
            {
                File.SetAttributes(filename, FileAttributes.Normal);
                File.Delete(filename);
                return 0;
            }
            catch (Exception exception)
            {
                throw new Exception(exception.Message);
            }
        }

        // <summary>
        // MoveDirectory - Moves the specified directory.
        // </summary>
        // <param name="sourceDirectory"> - Directory to be moved.</param>
        // <param name="targetDirectory"> - Move to this directory.</param>
        // <return value="0: If the directory is moved."></return>
        public static int MoveDirectory(string sourceDirectory, string targetDirectory)
        {
            try
            {
                Directory.Move(sourceDirectory, targetDirectory);
                return 0;
            }
            catch (Exception exception)
            {
                throw new Exception(exception.Message);
            }
        }
        
        // <summary>
        // RemoveEmptyDirectory - Removes the specified directory.
        // </summary>
        // <param name="path">Directory to be removed.</param>
        // <return value="0: Always."></return>
        public static int RemoveEmptyDirectory(string path)
        {
            try
            {
                string[] dirs = Directory.GetDirectories(path);
                foreach (string dir in dirs)
                {
                    RemoveEmptyDirectory(dir);
                }
                // remove folder if there are no files in this folder and no other folder in the
                // current directory.
                if (Directory.GetFiles(path).Length == 0)
                {
                    try
                    {
                        Directory.Delete(path);
                    }
                    catch (Exception)
                    {
                        // Ignore failure to delete.
                    }
                }
            }
            catch (Exception)
            {
                // Ignore all exceptions for this function
            }
            return 0;
        }

        // <summary>
        // EnableService - Enanble service
        // </summary>
        // <param name="serviceName"> - Service to be enabled.</param>
        // <param name="startType"> - Sstartup type of the service.</param>
        // <return value="0: If the service is enabled.
        // 1: If its start type cannot be changed or, with startService, it fails to start."></return>
        public static int EnableService(string serviceName, uint startType, bool startService)
        {
            ServiceController sc = null;
            RegistryKey rkey = null;
            try
            {

                sc = new ServiceController(serviceName);

                rkey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\services\" + serviceName, false);
                if (rkey != null)
                {
                    if (sc.Status != ServiceControllerStatus.Running)
                        if (rkey.GetValue("Start").Equals(4))
                        {
                            IntPtr sHandle = OpenSCManager(null, null, SC_MANAGER_CONNECT);
                            IntPtr svcHandle = OpenService(sHandle, serviceName, SERVICE_CHANGE_CONFIG | STANDARD_RIGHTS_WRITE);
                            bool changed = ChangeServiceConfig(svcHandle, SERVICE_NO_CHANGE, startType, SERVICE_NO_CHANGE, null, null,
                                                IntPtr.Zero, null, null, null, null);
                            CloseServiceHandle(svcHandle);
                            CloseServiceHandle(sHandle);
                            if (!changed)
                            {
                                return 1;
                            }
                        }
                }
                // Start service if startservice flag was passed. 
                if (startService)
                {
                    return StartService(serviceName, 20000, false);
                }


                return 0;
            }
            catch (Exception exception)
            {
                throw new Exception(exception.Message);
            }
            finally
            {
                if (sc != null)
                {
                    sc.Dispose();
                }
                if (rkey != null)
                {
                    rkey.Close();
                }
            }
        }

        // <summary>
        // StartService - Start service
        // </summary>
        // <param name="serviceName"> - Service to be started.</param>
        // <param name="timeout"> - Timeout on r=service.</param>
        // <return value="0: If the service is started.
        // 1: If the service fails to start."></return>
        public static int StartService(string serviceName, int timeout, bool startDependedServices = true)
        {
            ServiceController sc = new ServiceController(serviceName);
            RegistryKey services = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\services");
            try
            {
                TimeSpan ts = TimeSpan.FromMilliseconds(timeout);
                // Get all the services
                ServiceController[] services1 = ServiceController.GetServices();
                if (startDependedServices)
                {
                    foreach (ServiceController service in sc.DependentServices)
                    {
                        try
                        {
                            RegistryKey depService = services.OpenSubKey(service.ServiceName);
                            string dependedStartValue = depService.GetValue("Start").ToString();
                            depService.Close();
                            if (dependedStartValue.Equals("2"))
                            {
                                service.Start();
                            }
                        }
                        catch
                        {
                            // This has been added to avoid dialog pop-up in the depicted scenario "Azure AD Connect's AD FS Proxy service had a dependency on another service (AD FS) that has been installed current in the same transaction. This causes a failure to launch due to a race condition as the depended on service has not been marked as completed. If the dependent service does not have a startup value of 2 (automatic) we assume that the launch will fail and therefore should not be attempted."
                        }
                    }
                }
                // Start the specified service
                sc.Start();
                sc.WaitForStatus(ServiceControllerStatus.Running, ts);
                return 0;
            }
            catch
            {
                return 1;
            }
            finally
            {
                if (sc != null)
                {
                    sc.Dispose();
                }
                if (services != null)
                {
                    services.Close();
                }
            }
        }

        // <summary>
        // StopService - Stop service
        // </summary>
        // <param name="serviceName"> - Service to be stopped.</param>
        // <param name="timeout"> - Timeout on r=service.</param>
        // <return value="0: If the service is stopped.
        // 1: If the service fails to stop."></return>
        public static int StopService(string serviceName, int timeout)
        {

            ServiceController sc = new ServiceController(serviceName);
            try
            {
                TimeSpan ts = TimeSpan.FromMilliseconds(timeout);
                // Stop the specified service
                sc.Stop();
                sc.WaitForStatus(ServiceControllerStatus.Stopped, ts);
                return 0;
            }
            catch
            {
                return 1;
            }
            finally
            {
                if (sc != null)
                {
                    sc.Dispose();
                }
            }
        }


        // <summary>
        // TerminateProcess - Terminate the specified process.
        // </summary>
        // <param name="processName"> - Process to be terminated.</param>
        // <return value="0: If the process is terminated."></return>
        public int TerminateProcess(string processName)
        {
            try
            {
                Process[] processes = Process.GetProcessesByName(processName);
                foreach (Process process in processes)
                {
                    process.Kill();
                    process.Dispose();
                }
                return 0;
            }
            catch (Exception exception)
            {
                throw new Exception(exception.Message);
            }
        }

        // <summary>
        // LaunchAnExecutable - Runs the specified process.
        // </summary>
        // <param name="path"> - Path of the Executable</param>
        // <param name="executable"> - Name of the Executable</param>
        // <param name="arguments"> - Arguments to the Executable</param>
        // <return value="0: If the process runs correctly.
        // The exit code: If the process runs with error.
        // 1: If the executable is not found."></return>
        public static int LaunchAnExecutable(string path, string executable, string arguments = null)
        {
            Process process = null;
            try
            {
                process = new Process();
                string fileName = path + "\\" + executable;

                if (!File.Exists(fileName))
                {
                    return 1;
                }

                if (arguments != null)
                {
                    process.StartInfo.Arguments = arguments;
                }

                process.StartInfo.FileName = fileName;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
                process.Start();
                process.WaitForExit();
                if (process.ExitCode > 0)
                {
                    return process.ExitCode;
                }
                else
                {
                    return 0;
                }
            }
            catch (Exception exception)
            {
                throw new Exception(exception.Message);
            }
            finally
            {
                if (process != null)
                {
                    process.Dispose();
                }
            }
        }

        // <summary>
        // LaunchAnExecutable - Runs the specified process.
        // </summary>
        // <param name="path"> - Path of the Executable.</param>
        // <param name="executable"> - Name of the Executable.</param>
        // <param name="arguments"> - Arguments to the Executable.</param>
		// <param name="shellExecute"> - Whether to do shell execute or not.</param>
		// <param name="verb"> - Specify verb (like runas) to run.</param>
        // <return value="0: If the process runs correctly.
        // The exit code: If the process runs with error.
        // 1: If the executable is not found."></return>
        internal int LaunchAnExecutable(string path, string executable, string arguments = null, bool shellExecute = false,
                                      string verb = null, ProcessWindowStyle style = ProcessWindowStyle.Normal)
        {
            Process process = null;
            try
            {
                process = new Process();
                string fileName = path + "\\" + executable;

                if (!File.Exists(fileName))
                {
                    return 1;
                }

                if (arguments != null)
                {
                    process.StartInfo.Arguments = arguments;
                }

                if (verb != null)
                {
                    process.StartInfo.Verb = verb;
                }

                process.StartInfo.FileName = fileName;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.UseShellExecute = shellExecute;
                process.StartInfo.WindowStyle = style;
                process.Start();
                process.WaitForExit();
                if (process.ExitCode > 0)
                {
                    return process.ExitCode;
                }
                else
                {
                    return 0;
                }
            }
            catch (Exception exception)
            {
                throw new Exception(exception.Message);
            }
            finally
            {
                if (process != null)
                {
                    process.Dispose();
                }
            }
        }

        /// <summary>
        /// Execute a command with progress dialog for long processing
        /// </summary>
        /// <param name="_file">Executable File Name</param>
        /// <param name="_command">Command to execute</param>
        /// <param name="title">Title of the Thread Window</param>
        /// <param name="progressmsg">Progress Message Text to Display</param>
        public void ExecuteCommandAndRunProgress(string _file, string _command, string title, string progressmsg)
        {
            ProgressBarForm progwin = null;
            Thread thread = null;
            try
            {
                thread = new Thread(new ParameterizedThreadStart(StartApplication));
                thread.Name = "ProgressThread";
                thread.Priority = ThreadPriority.Normal;
                thread.SetApartmentState(ApartmentState.STA);
                progwin = new ProgressBarForm(title, progressmsg);
                thread.Start(progwin);
                LaunchAnExecutable(Path.GetDirectoryName(_file), Path.GetFileName(_file), _command, true, "runas", ProcessWindowStyle.Hidden);
            }
            catch (Exception exception)
            {
                throw new Exception(exception.Message);
            }
            finally
            {
                if (progwin != null)
                {
                    // The form's window belongs to the progress thread once Application.Run has
                    // made it: it is closed there, which ends the message loop and disposes it.
                    while (thread.IsAlive && !progwin.IsHandleCreated)
                    {
                        Thread.Sleep(10);
                    }
                    if (progwin.IsHandleCreated)
                    {
                        progwin.Invoke(new MethodInvoker(progwin.Close));
                    }
                    else
                    {
                        progwin.Dispose();
                    }
                }
                if (thread != null && thread.IsAlive)
                {
                    thread.Join();
                }
            }
        }

        /// <summary>
        /// Start Application
        /// </summary>
        /// <param name="progress">Progress Bar Form</param>
        private void StartApplication(object progress)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run((ProgressBarForm)progress);
        }

        /// <summary>
        /// //compare two version and return -1 if old version is older than new version
        /// </summary>
        /// <param name="_oldVersion"></param>
        /// <param name="_newVersion"></param>
        /// <returns></returns>
        public static int CompareVersion(string _oldVersion, string _newVersion)
        {
            try
            {
                // Some ISM data types like Version data type that are written to the isrt as Binary values or as #x<HEX> strings. We don't know the type
                // if this data becomes written into the isrt
                // so there must be some MSI and ISM data types that will not get converted to a human readable string and we will have to add their conversion here.
                if (_oldVersion.Contains("#x"))
                {
                    _oldVersion = string.Format("{0}.{1}.{2}.{3}",
                        Convert.ToInt32(_oldVersion.Substring(14, 2), 16),
                        Convert.ToInt32(_oldVersion.Substring(10, 2), 16),
                        Convert.ToInt32(_oldVersion.Substring(6, 2), 16),
                        Convert.ToInt32(_oldVersion.Substring(2, 2), 16));
                }
                Version oldVersion = new Version(_oldVersion.Replace(",", "."));
                Version newVersion = new Version(_newVersion.Replace(",", "."));
                return oldVersion.CompareTo(newVersion);
            }
            catch
            {
                return 1;
            }
        }

        /// <summary>
        /// Encrypt password value to store in registry
        /// </summary>
        /// <param name="password">password string</param>
        /// <returns>encrypted password string</returns>
        public static string EncryptPassword(string password)
        {
            if (string.IsNullOrEmpty(password))
            {
                return string.Empty;
            }

            // placeholder key
            uint[] k = { 0x00000000, 0x00000000, 0x00000000, 0x00000000 };

            byte[] password_buffer = Encoding.Unicode.GetBytes(password);
            byte[] buffer1 = new byte[password_buffer.Length + 2];

            System.Array.Copy(password_buffer, buffer1, password_buffer.Length);

            byte num = (byte)(8 - ((buffer1.Length + 8) % 8));
            byte[] buffer2 = new byte[buffer1.Length + num];
            System.Array.Copy(buffer1, buffer2, buffer1.Length);

            for (int i = buffer1.Length; i < buffer2.Length; i++)
            {
                buffer2[i] = num;
            }

            for (int i = 0; i <= (buffer2.Length - 8); i = i + 8)
            {
                uint sum = 0;
                uint y = BitConverter.ToUInt32(buffer2, i);
                uint z = BitConverter.ToUInt32(buffer2, i + 4);

                for (uint n = 0; n < 32; n++)
                {
                    y += (z << 4 ^ z >> 5) + z ^ sum + k[sum & 3];
                    sum += 0x1F420EB1;
                    z += (y << 4 ^ y >> 5) + y ^ sum + k[(sum >> 11) & 3];
                }

                System.Array.Copy(BitConverter.GetBytes(y), 0, buffer2, i, 4);
                System.Array.Copy(BitConverter.GetBytes(z), 0, buffer2, i + 4, 4);
            }

            return Convert.ToBase64String(buffer2);
        }

        public static string EncryptString(string text)
        {
            return B64Encrypt(text);
        }

        private static string B64Encrypt(string plain)
        {
            ASCIIEncoding enc = new ASCIIEncoding();
            return B64Encrypt(plain, enc);
        }

        private static string B64Encrypt(string plain, Encoding enc)
        {
            byte[] plainb = enc.GetBytes(plain);
            return Convert.ToBase64String(plainb);
        }

        /// <summary>
        /// decrypt encrypted password
        /// </summary>
        /// <param name="text">encrypted text</param>
        /// <returns></returns>
        public static string DecryptString(string text)
        {
            return B64Decrypt(text);
        }

        private static string B64Decrypt(String b64)
        {
            ASCIIEncoding enc = new ASCIIEncoding();
            return B64Decrypt(b64, enc);
        }

        private static string B64Decrypt(string b64, Encoding enc)
        {
            byte[] b = Convert.FromBase64String(b64);
            return enc.GetString(b);
        }

        /// <summary>
        /// Change User Profile on the windows computer (Used by PerformancePoint Service App)
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="profilePath"></param>
        public static void ChangeUserProfile(string userName, string profilePath)
        {
            try
            {
                MinoNex.Managed.Code.Common.UserManagement.SetProfilePath(userName, profilePath);
            }
            catch (Exception exception)
            {
                throw new Exception(exception.Message);
            }
        }

        /// <summary>
        /// Create custom user (Used by PerformancePoint Service App)
        /// </summary>
        public static string PPCreateUser(string userName, string description, string profilePath)
        {
            //Check If User exists, it already exists, we are going to silently eat exceptions.  If it does not exist
            bool userExists = false;
            try
            {
                userExists = MinoNex.Managed.Code.Common.UserManagement.AccountExists(userName, "user");
            }
            catch
            {              
            }

            //Check for Reinstall/Upgrade
            if (userExists)
            {                
                try
                {
                    MinoNex.Managed.Code.Common.UserManagement.SetProfilePath(userName, profilePath);
                }
                catch (Exception)
                {
                    return "";
                }
                return "";
            }

            string password = Guid.NewGuid().ToString();
            if (password.Length > 15)
            {
                password = password.Substring(0, 15);
            }
            try
            {
                SecurityIdentifier sid = new SecurityIdentifier("S-1-5-32-544");
                NTAccount nta = (NTAccount)sid.Translate(typeof(NTAccount));
                string user_Group = nta.Value.Substring(nta.Value.LastIndexOf('\\') + 1);
                MinoNex.Managed.Code.Common.UserManagement.CreateAccount(userName, password, string.Empty, description, user_Group);
            }
            catch (Exception exception)
            {
                throw new Exception(exception.Message);
            }

            try
            {
                // Needs to set the custom profile after account with specified name is created.
                MinoNex.Managed.Code.Common.UserManagement.SetProfilePath(userName, profilePath);
            }
            catch (Exception exception)
            {
                throw new Exception(exception.Message);
            }
            string encodedPassword;
            try
            {
                encodedPassword = EncryptPassword(password);
            }
            catch (Exception exception)
            {
                throw new Exception(exception.Message);
            }
            return encodedPassword;
        }

        /// <summary>
        /// Get current user's domain
        /// </summary>
        public static string GetUserDomain()
        {
            return Environment.UserDomainName;
        }
        
        /// <summary>
        /// Get Url Resource Response
        /// </summary>
        internal static HttpStatusCode GetResponse(string url, string username, string password)
        {
            HttpWebResponse item = null;
            try
            {
                WebRequest req = WebRequest.Create(url);
                if ((username != null) && (password != null))
                {
                    var myNetworkCredential = new NetworkCredential(username, password);
                    req.PreAuthenticate = true;
                    req.Credentials = myNetworkCredential;
                }
                else
                {
                    req.Credentials = CredentialCache.DefaultCredentials;
                }
                item = (HttpWebResponse)req.GetResponse();
                return item.StatusCode;
            }
            catch (Exception)
            {
                return HttpStatusCode.BadRequest;
            }
            finally
            {
                if (item != null) { item.Close(); }
            }

        }

        /// <summary>
        /// Get Url Resource Response
        /// </summary>
        /// <param name="url">Resource Url</param>
        /// <param name="username">Windows user name if any</param>
        /// <param name="password">Windows user password</param>
        /// <returns>Http Response Status Code as string</returns>
        public static string GetUrlResponse(string url, string username, string password)
        {
            try
            {
                HttpStatusCode httpCode = GetResponse(url, username, password);
                return httpCode.ToString();
            }
            catch (Exception exception)
            {
                throw new Exception(exception.Message);
            }

        }
       
        /// <summary>
        /// Add Firewall port exeption for in traffic
        /// </summary>
        /// <param name="fwName"></param>
        /// <param name="fwPort"></param>
        public static int AddFirewallPortException(string fwName, string fwPort, string fwDirection = "in", string fwAction = "allow", string fwProtocol = "TCP")
        {
            string systemDirectory = Environment.SystemDirectory;

            string fwArguments = string.Format("Advfirewall Firewall add Rule Name=\"{0}\" Dir={1} action={2} protocol={3} localport={4}",
                StripQuotes(fwName), StripQuotesAndSpaces(fwDirection), StripQuotesAndSpaces(fwAction), StripQuotesAndSpaces(fwProtocol), StripQuotesAndSpaces(fwPort));
            int iResult = LaunchAnExecutable(systemDirectory, "Netsh.exe", fwArguments);
            if (iResult > 0)
            {
                throw new Exception("Adding Firewall exception failed!");
            }
            return 0;
        }

        /// <summary>
        /// Remove Firewall exception based on specified name
        /// </summary>
        /// <param name="fwName"></param>
        public static int RemoveFirewallException(string fwName)
        {
            string systemDirectory = Environment.SystemDirectory;

            string fwArguments = string.Format("Advfirewall Firewall delete Rule Name=\"{0}\"", StripQuotes(fwName));
            int iResult = LaunchAnExecutable(systemDirectory, "Netsh.exe", fwArguments);
            if (iResult > 0)
            {
                throw new Exception("Deleting Firewall exception failed!");
            }
            return 0;
        }

        /// <summary>
        /// Remove double quotes so a value cannot leave its quoted argument
        /// </summary>
        private static string StripQuotes(string value)
        {
            return value == null ? null : value.Replace("\"", string.Empty);
        }

        /// <summary>
        /// Remove double quotes and white space so a value stays a single argument
        /// </summary>
        private static string StripQuotesAndSpaces(string value)
        {
            return value == null ? null : Regex.Replace(value, "[\"\\s]", string.Empty);
        }
    }

}
