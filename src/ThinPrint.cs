/*
 * Installer helpers that remove an earlier print-redirection install and adjust registry data for
 * single printers. The shared-DLL methods decrement a reference count in one or both SharedDlls
 * keys and delete the entry at the last reference. The cleanup method relies on Printing: it
 * deletes printers by driver name and moves printers on the old monitor ports to FILE:. Then it
 * runs the monitor DLL's own uninstall, deletes or reboot-schedules its files and drops the
 * monitor keys. The per-printer methods replace each # in a key path with the printer name, then
 * edit values or access rules under HKEY_LOCAL_MACHINE.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.IO;
using System.Diagnostics;
using System.Security.AccessControl;
using System.ComponentModel;


namespace MinoNex.Managed.Code
{
	/// <summary>
	/// All members are static and keep no state between calls.
	/// </summary>
	public class ThinPrint
	{
		/// <summary>
		/// MoveFileEx flag: with a null destination the file is deleted at the next restart instead
		/// of now.
		/// </summary>
		private const int MOVEFILE_DELAY_UNTIL_REBOOT = 0x00000004;

		/// <summary>
		/// Export of the monitor DLL, used with "uninstall -q" during cleanup; the DLL is loaded on
		/// first call, and if it cannot be found the call throws DllNotFoundException.
		/// </summary>
		[DllImport("TPWPMon.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		static extern void InstHelper(IntPtr hwnd, IntPtr hinst, string lpszCmdLine, int nCmdShow);
		[DllImport("kernel32.dll", SetLastError = true)]
		static extern bool Wow64DisableWow64FsRedirection(ref IntPtr ptr);
		[DllImport("kernel32.dll", SetLastError = true)]
		static extern bool Wow64RevertWow64FsRedirection(IntPtr ptr);
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
		static extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName, int dwFlags);
		[DllImport("printui.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		static extern int PrintUIEntry(IntPtr hwnd, IntPtr hinst, string lpszCmdLine, int nCmdShow);


		/// <summary>
		/// Method to delete or reduce a usage count for a given shared dll.
		/// If 64-bit OS and 64&32 installation (MSI) then it deletes also the 32-bit registry entries for a given Shared dll.
		/// </summary>
		/// <param name="sharedDllNameValue">Shared dll name that has to be uninstalled.</param>
		/// <param name="check64And32">Set to true if a 64-Bit OS is given and a 64&32-Bit architecture (MSI) has to be uninstalled.</param>
		/// <returns></returns>
		public static int DeleteOrReduceSharedDll64(string sharedDllNameValue, bool check64And32)
		{
			// Variables
			RegistryKey regkeyShDl = null;
			try
			{
				// Opens the 64-bit SharedDlls key (the path without Wow6432Node) for writing; if it
				// is missing the method returns 1 without touching the other SharedDlls key.
				regkeyShDl = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\SharedDlls"
					, RegistryKeyPermissionCheck.ReadWriteSubTree
					, RegistryRights.FullControl);
				if (regkeyShDl == null) return 1;

				// The count must be a DWORD; a value of any other kind fails the int cast and the
				// method returns 1.
				object valueCount = regkeyShDl.GetValue(sharedDllNameValue);
				// Example: a count of 3 becomes 2, a count of 1 or 0 removes the value, and a
				// missing value changes nothing and still returns 0.
				if (valueCount != null)
				{
					// Delete the regkey if usage count is 1, otherwise reduce usage count.
					if ((int)valueCount <= 1)
						regkeyShDl.DeleteValue(sharedDllNameValue);
					else
						regkeyShDl.SetValue(sharedDllNameValue, (int)valueCount - 1, Microsoft.Win32.RegistryValueKind.DWord);
				}
				// Closed before the second key is handled; the Close in the finally block covers
				// the early-return and error paths.
				regkeyShDl.Close();

				// If OS is 64-bit operating system and MSI is out of container "64-Bit and 32-Bit Architecture"
				if (check64And32) DeleteOrReduceSharedDll32(sharedDllNameValue);

				// The result of the second call is ignored, so 0 reflects only the first key.
				return 0;
			}
			catch
			{
				return 1;
			}
			finally
			{
				if (regkeyShDl != null) regkeyShDl.Close();
			}
		}

		/// <summary>
		/// Method to delete or reduce a usage count for a given shared dll.
		/// Usually only the 64-bit SharedDlls registry key will be used in a 64-Bit OS, but in the case of 32-Bit installation (MSI) on a 64-Bit OS the 32-bit registry SharedDlls keys have to be used.
		/// <see cref="MinoNex.Managed.Code.ThinPrint.DeleteOrReduceSharedDll64(string, bool)"/>
		/// </summary>
		/// <param name="sharedDllNameValue">Shared dll name that has to be uninstalled.</param>
		/// <returns></returns>
		public static int DeleteOrReduceSharedDll32(string sharedDllNameValue)
		{
			// Variables
			RegistryKey regkeySharedDlls = null;

			try
			{
				// If jre (32Bit) is installed on a 64Bit OS: HKLM\SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\SharedDlls
				regkeySharedDlls = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Wow6432Node\Microsoft\Windows\CurrentVersion\SharedDlls"
					, RegistryKeyPermissionCheck.ReadWriteSubTree
					, RegistryRights.FullControl);

				// Opens the 32-bit SharedDlls key under Wow6432Node; a missing key gives 1.
				if (regkeySharedDlls == null) return 1;

				// Same count rule as the 64 variant; SetValue with an int writes a DWORD, so the
				// value kind stays the same.
				object valueCount = regkeySharedDlls.GetValue(sharedDllNameValue);
				if (valueCount != null)
				{
					// Delete the regkey if usage count is 1, otherwise reduce usage count.
					if ((int)valueCount <= 1)
						regkeySharedDlls.DeleteValue(sharedDllNameValue);
					else
						regkeySharedDlls.SetValue(sharedDllNameValue, (int)valueCount - 1);
				}
				return 0;
			}
			catch
			{
				return 1;
			}
			finally
			{
				if (regkeySharedDlls != null) regkeySharedDlls.Close();
			}
		}

		/// <summary>
		/// Function to heal system in case of bugs in previous installation of thinprint.
		/// </summary>
		/// <returns></returns>
		public static int CleanupSystemBeforeInstallationWithoutUpgrade()
		{
			// Variables
			RegistryKey regkeyUrlMonitorPort = null;
			RegistryKey regkeyUrlMonitorPP = null;

			try
			{
				// Delete entire existing Thinprint system first
				// Remove generic output gateway printer driver
				Printing.DeletePrinterByDriverName("TP Output Gateway");

				// In this key the port names are value names, while the key opened next lists its
				// ports as subkeys.
				regkeyUrlMonitorPort = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Monitors\ThinPrint Port\Portnamen"
					, Microsoft.Win32.RegistryKeyPermissionCheck.Default
					, RegistryRights.FullControl);
				regkeyUrlMonitorPP = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Monitors\ThinPrint PrintToCloud\Ports"
					, Microsoft.Win32.RegistryKeyPermissionCheck.Default
					, RegistryRights.FullControl);
				Global.RegDeleteKeyEx(Global.HKEY_LOCAL_MACHINE, @"Software\ThinPrint\TPAutoConnect", Global.KEY_WOW64_64KEY, 0);

				// change port for all printers attached to any ThinPrint Port, FILEPort and then delete thinprint ports
				if (regkeyUrlMonitorPort != null)
				{
					// Each printer on one of these ports is moved to the built-in FILE: port
					// before the monitor's files and keys are removed below.
					string[] ports = regkeyUrlMonitorPort.GetValueNames();
					if (ports != null)
					{
						foreach (string port in ports)
						{
							List<string> printers = Printing.EnumPrintersByPortName(port);
							foreach (string printer in printers)
							{
								Printing.AttachPrinterToPort("FILE:", printer);
							}
						}
					}
				}
				if (regkeyUrlMonitorPP != null)
				{
					// Here the ports are subkey names, unlike the value names read above.
					string[] ports = regkeyUrlMonitorPP.GetSubKeyNames();
					if (ports != null)
					{
						foreach (string port in ports)
						{
							List<string> printers = Printing.EnumPrintersByPortName(port);
							foreach (string printer in printers)
							{
								Printing.AttachPrinterToPort("FILE:", printer);
							}
						}
					}
				}

				try
				{
					// Runs the DLL's own uninstall only if a file of that name is in the system
					// directory; any failure, including the DLL not loading, is ignored.
					if (Directory.GetFiles(System.Environment.SystemDirectory, "TPWPMon.dll").Length > 0)
					{
						InstHelper(IntPtr.Zero, IntPtr.Zero, "uninstall -q", 0);
					}
				}
				catch
				{
					// Proceed if uninstall cannot be done by InstHelper...
				}

				System.IO.DirectoryInfo dirInfo = new System.IO.DirectoryInfo(System.Environment.SystemDirectory);
				// Deleting a DLL that is still loaded fails with UnauthorizedAccessException. Such
				// a file is renamed with an _old suffix, which frees the original name, and the
				// renamed file is scheduled for deletion at restart, e.g. TPWPMon.dll becomes
				// TPWPMon.dll_old. The trailing * means an _old file left from an earlier run also
				// matches.
				foreach (System.IO.FileInfo fi in dirInfo.GetFiles("TPWPMon*"))
				{
					try
					{
						fi.Delete();
					}
					catch (UnauthorizedAccessException)
					{
						// An exception from Move or MoveFileEx is not caught by the sibling catch,
						// so it ends the cleanup and the method returns 1; the bool result of
						// MoveFileEx is not checked.
						System.IO.File.Move(fi.FullName, fi.FullName + "_old");
						MoveFileEx(fi.FullName + "_old", null, MOVEFILE_DELAY_UNTIL_REBOOT);
					}
					catch
					{
					}
				}
				// Same delete-or-rename handling for the second file pattern, and the loop below
				// does the same for the third.
				foreach (System.IO.FileInfo fi in dirInfo.GetFiles("thinmon*"))
				{
					try
					{
						fi.Delete();
					}
					catch (UnauthorizedAccessException)
					{
						System.IO.File.Move(fi.FullName, fi.FullName + "_old");
						MoveFileEx(fi.FullName + "_old", null, MOVEFILE_DELAY_UNTIL_REBOOT);
					}
					catch
					{
					}
				}

				foreach (System.IO.FileInfo fi in dirInfo.GetFiles("tprdpw32*"))
				{
					try
					{
						fi.Delete();
					}
					catch (UnauthorizedAccessException)
					{
						System.IO.File.Move(fi.FullName, fi.FullName + "_old");
						MoveFileEx(fi.FullName + "_old", null, MOVEFILE_DELAY_UNTIL_REBOOT);
					}
					catch
					{
					}
				}

				// The monitor keys are removed last, after the printers have left their ports and
				// the files are gone.
				Global.RemoveLocalMachineRegistryKey("SYSTEM\\CurrentControlSet\\Control\\Print\\Monitors\\ThinPrint Port");
				Global.RemoveLocalMachineRegistryKey("SYSTEM\\CurrentControlSet\\Control\\Print\\Monitors\\ThinPrint PrintToCloud");

				return 0;
			}
			catch
			{
				return 1;
			}
			finally
			{
				if (regkeyUrlMonitorPort != null)
					regkeyUrlMonitorPort.Close();
				if (regkeyUrlMonitorPP != null)
					regkeyUrlMonitorPP.Close();
			}
		}


		/// <summary>
		/// <p>Function to allow set first run configuration that requires HKEY_CURRENT_USER</p>
		/// <para>.
		/// 1. Function backs up permissions of a given controlled regkey of the printer.
		/// <br>2. Clears all permissions for executing user.</br>
		/// <br>3. Adds specific permissions for executing user.</br>
		/// <br>4. Rundll32 printui.dll for the given printer (iromaticTPAlert)</br>
		/// <br>5. Restore permissions</br>
		/// <br></br></para>
		/// <p>For more see http://support.minonex.com/kb/view.asp?articleid=Q102358 </p>
		/// </summary>
		/// <param name="_subKey">HKEY_LOCAL_MACHINE subkey that gets backuped and manipulated. Should be a controlled regkey for the current printer.</param>
		/// <param name="valueName">Name of the value that is the one that has to be changed (for shihlstchg = Name, for tpcacerts = DevModeLang)</param>
		/// <param name="alternateValue">Name of the value that is the one with national Settings ("DEFAULT ENGLISH" for shihlstchg, for tpcacerts keyValue _DevModeLang)</param>
		/// <param name="arguments">The rundll32 "Name of the dll, function to execute" line</param>
		/// <param name="printerName">The printername as a controlling pendent for # in other parameters.</param>
		/// <returns></returns>
		public static int PreparePrinterForFirstRun(string _subKey, string valueName, string alternateValue, string arguments, string printerName)
		{
			// Variables
			RegistryKey regkeyPrinter = null;
			// Created just before rundll32 starts, so the finally block finds it null when the
			// method fails before anything is started.
			Process ExecFileProc = null;
			object backupValue, alternateValueObject;
			string strUserName;
			DateTime dTime1;
			DateTime dTime2;

			try
			{
				// Replace placeholder for printername
				_subKey = _subKey.Replace("#", printerName);
				// Each # becomes the printer name; with printer Lab 1, a key path
				// Printers\#\Settings becomes Printers\Lab 1\Settings.
				arguments = arguments.Replace("#", printerName);

				// Access the controlled target regkey of the printer that gets changed temporarily
				regkeyPrinter = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(_subKey, true);

				// Backup and change the value of the ProcedureName
				backupValue = regkeyPrinter.GetValue(valueName);
				// The alternate value is written over valueName as a multi-string while rundll32
				// runs; if it is absent, GetValue returns null, SetValue throws and the method
				// returns 1 before anything is started.
				alternateValueObject = regkeyPrinter.GetValue(alternateValue);
				regkeyPrinter.SetValue(valueName, alternateValueObject, RegistryValueKind.MultiString);

				// -- Start FileExecution
				ExecFileProc = new Process();
				ExecFileProc.StartInfo.FileName = System.Environment.SystemDirectory + @"\rundll32.exe";
				ExecFileProc.StartInfo.CreateNoWindow = true; // Does not work. The runlldll32 window still opens...
				ExecFileProc.StartInfo.UseShellExecute = false;
				ExecFileProc.StartInfo.Arguments = arguments;
				try
				{
					ExecFileProc.Start();
					// Waits up to 10 seconds for the process to go idle. WaitForInputIdle throws
					// for a process without a graphical interface or one that has exited, and the
					// empty catch absorbs that. The backup is then written back whatever the wait
					// did, always as a multi-string, whatever kind the value had before.
					ExecFileProc.WaitForInputIdle(10000);
				}
				catch
				{
					// KNOWN ISSUE: Does not "see" that window handle vanishes immediately exists and "hangs" the process.
				}

				// Stop FileExecution -- Restore Registry
				// Restore backup value of the ProcedureName

				regkeyPrinter.SetValue(valueName, backupValue, RegistryValueKind.MultiString);

				// Mark druck printim first run with deleteing this dummy value.
				regkeyPrinter.DeleteValue("_" + valueName);

				// Restore permissions
				strUserName = Environment.UserDomainName + @"\" + Environment.UserName;
				RemovePermissionsOnRegKey(_subKey, strUserName, printerName);

				return 0;
			}
			catch
			{
				return 1;
			}
			finally
			{
				if (regkeyPrinter != null)
					regkeyPrinter.Close();
				if (ExecFileProc != null)
				{
					dTime1 = System.DateTime.Now;
					// A second wait of at most one second. Kill runs only when the measured time
					// exceeds one second: a process already idle returns at once and survives,
					// while one still busy uses up the 1000 ms limit and is killed. A process that
					// never started, has exited or has no window makes the wait throw, and there
					// is nothing left to end. Dispose runs in every case.
					try
					{
						ExecFileProc.WaitForInputIdle(1000);
						dTime2 = System.DateTime.Now;

						if (dTime2.Subtract(dTime1).TotalSeconds > 1) //hanging - even with input ilde.
							ExecFileProc.Kill();
					}
					catch (InvalidOperationException)
					{
					}
					ExecFileProc.Dispose();

				}
			}
		}


		/// <summary>
		/// Function takes placeholder strings for printernames in a REGKEY and VALUENAMES and replaces them with a target printername.
		/// For more information about why userRegkeys have to be used (best policy for userprofile independence) see:
		///  http://support.minonex.com/kb/view.asp?articleid=Q102358 
		/// </summary>
		/// <param name="_subKey">Parameter for target printer name in registry key name only.</param>
		/// <param name="_valuesToDelete">Parameter for target printer name in valuenames.</param>
		/// <param name="_valuesToChange">Parameter for target port name in registry value only (actually not required - for JLM and send over network is fine)</param>
		/// <param name="printerName">The printer name.</param>
		/// <returns></returns>
		public static int SetDeviceSetupSettings(string _subKey, string _valuesToDelete, string _valuesToChange, string printerName)
		{
			// Variables
			RegistryKey regkeyPrinter = null;
			string[] arrValuesToChange;
			string[] arrValuesToDelete;
			string valueName;
			string value;
			string valueType;

			try
			{
				// Replace placeholder for printername
				_subKey = _subKey.Replace("#", printerName);

				// Access the controlled regkey of the printer that contains DeviceSettingsBackup and DeviceSettingsBackupAdvanced
				regkeyPrinter = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(_subKey, true);

				// Both lists are |-separated; empty entries are dropped, so an empty string is an
				// empty list.
				arrValuesToChange = _valuesToChange.Split(new Char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
				arrValuesToDelete = _valuesToDelete.Split(new Char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);

				foreach (string _valueToDelete in arrValuesToDelete)
				{
					// DeleteValue throws when the value is absent, so a missing name ends the
					// method with 1 and leaves the later deletions and all changes undone.
					regkeyPrinter.DeleteValue(_valueToDelete);
				}

				foreach (string _valueToChange in arrValuesToChange)
				{
					// Each change entry is name#value#TYPE, e.g. Port#FILE:#STRING writes the
					// string Port = FILE:; an entry with fewer than three parts throws and returns
					// 1.
					valueName = _valueToChange.Split(new char[] { '#' })[0];
					value = _valueToChange.Split(new char[] { '#' })[1];
					valueType = _valueToChange.Split(new char[] { '#' })[2];

					// Types other than DWORD and STRING are skipped without error.
					if (valueType == "DWORD")
					{
						// The value arrives as text and is converted to a number for the DWord
						// write, so Copies#2#DWORD stores 2 and non-numeric text throws, giving 1.
						regkeyPrinter.SetValue(valueName, value, RegistryValueKind.DWord);
					}
					if (valueType == "STRING")
					{
						regkeyPrinter.SetValue(valueName, value, RegistryValueKind.String);
					}
				}

				return 0;
			}
			catch
			{
				return 1;
			}
			finally
			{
				if (regkeyPrinter != null)
					regkeyPrinter.Close();
			}
		}


		/// <summary>
		/// <p>Function to allow to REMOVE a specific permission on a given RegActKey assigned by using SetPermissionsOnRegKey().</p>
		/// </summary>
		/// <param name="_subKey">HKEY_LOCAL_MACHINE subkey that gets removed rule of permissions. Should be a controlled regkey for the current printer.</param>
		/// <param name="identity">Identity to whoom is given the permissions</param>
		/// <param name="printerName">Name of the printer</param>
		/// <returns></returns>
		public static int RemovePermissionsOnRegKey(string _subKey, string identity, string printerName)
		{
			// PITFALL: http://msdn.microsoft.com/en-us/library/system.security.accesscontrol.registrykey.setaccesscontrol.aspx
			// INFO: Enable/Disable Inheritance of Full Control in Advanced Security Manually in AFX GUI
			// More Info: http://social.msdn.microsoft.com/forums/en-US/vbgeneral/thread/2db683bd-826c-423b-b4dc-df01bb5b48d1/
			// Variables
			RegistryKey regkeyPrinter = null;

			try
			{
				// Replace placeholder for printername
				_subKey = _subKey.Replace("#", printerName);

				// Access the controlled target regkey of the printer that gets changed temporarily
				regkeyPrinter = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(_subKey, true);

                // The key's own access rules are read, the rule is removed from them, and
                // SetAccessControl writes the rest back.
                RegistrySecurity security = regkeyPrinter.GetAccessControl();
                security.RemoveAccessRule(new RegistryAccessRule(identity, RegistryRights.FullControl, AccessControlType.Allow));
                regkeyPrinter.SetAccessControl(security);

				return 0;
			}
			catch 
			{
				return 1;
			}
			finally
			{
				if (regkeyPrinter != null)
					regkeyPrinter.Close();
			}
		}
	}
}
