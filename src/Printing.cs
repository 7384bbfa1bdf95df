/*
 * Wraps Win32 spooler calls and printui.dll so installer actions can create a local print queue,
 * move printers to another port, delete printers and clear the offline flag. Each printer lookup
 * reads that printer's key under the Print\Printers registry branch. It compares the Port or
 * Printer Driver value by exact, case-sensitive match. Changes and deletions are then sent as
 * quiet PrintUIEntry command lines built around the quoted printer name.
 * ChangeNativePrinterPortsByMonitorRegKey chains the pieces: it reads port names from a monitor
 * key, finds printers with EnumPrintersByPortName and moves them with AttachPrinterToPort. No
 * state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Printing;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Drawing.Printing;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ComponentModel;



namespace MinoNex.Managed.Code
{
	/// <summary>
	/// Every member is static, and the only shared pieces are the native declarations below.
	/// </summary>
	public class Printing
	{
		// structure and API declarions:
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		private struct PRINTER_INFO_2
		{
			/// <summary>
			/// Field order and types follow the native PRINTER_INFO_2 layout that AddPrinter reads
			/// at level 2; CharSet.Auto marshals the strings as Unicode on NT-based Windows,
			/// matching the AddPrinter import.
			/// </summary>
			[MarshalAs(UnmanagedType.LPTStr)]
			public string pServerName;
			[MarshalAs(UnmanagedType.LPTStr)]
			public string pPrinterName;
			[MarshalAs(UnmanagedType.LPTStr)]
			public string pShareName;
			[MarshalAs(UnmanagedType.LPTStr)]
			public string pPortName;
			[MarshalAs(UnmanagedType.LPTStr)]
			public string pDriverName;
			[MarshalAs(UnmanagedType.LPTStr)]
			public string pComment;
			[MarshalAs(UnmanagedType.LPTStr)]
			public string pLocation;
			/// <summary>
			/// CreatePrinterObject leaves this as IntPtr.Zero, so no device mode is passed.
			/// </summary>
			public IntPtr pDevMode;
			[MarshalAs(UnmanagedType.LPTStr)]
			public string pSepFile;
			[MarshalAs(UnmanagedType.LPTStr)]
			public string pPrintProcessor;
			[MarshalAs(UnmanagedType.LPTStr)]
			public string pDatatype;
			[MarshalAs(UnmanagedType.LPTStr)]
			public string pParameters;
			/// <summary>
			/// Holds the binary descriptor produced from an SDDL string when CreatePrinterObject
			/// gets one; otherwise it stays zero.
			/// </summary>
			public IntPtr pSecurityDescriptor;
			public uint Attributes;
			public uint Priority;
			public uint DefaultPriority;
			public uint StartTime;
			public uint UntilTime;
			public uint Status;
			public uint cJobs;
			public uint AveragePPM;
		}

		/// <summary>
		/// Revision argument passed to ConvertStringSecurityDescriptorToSecurityDescriptor for SDDL
		/// input.
		/// </summary>
		private const uint SDDL_REVISION_1 = 1;
		[DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(
			string StringSecurityDescriptor,
			uint StringSDRevision,
			out IntPtr SecurityDescriptor,
			out uint SecurityDescriptorSize);
		/// <summary>
		/// Returns a printer handle, or IntPtr.Zero on failure with the reason left in the last Win32
		/// error because SetLastError is set; a null pName targets the local spooler.
		/// </summary>
		[DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
		static extern IntPtr AddPrinter(
			string pName,
			uint Level,
			[In] ref PRINTER_INFO_2 pPrinter
			);
		[DllImport("winspool.drv")]
		static extern int ClosePrinter(IntPtr hPrinter);
		/// <summary>
		/// The same entry point that rundll32 printui.dll,PrintUIEntry reaches; here it is called
		/// in-process with a command-line string, no owner window and nCmdShow 0.
		/// </summary>
		[DllImport("printui.dll", CharSet = CharSet.Unicode, SetLastError=true)]
		static extern int PrintUIEntry(IntPtr hwnd, IntPtr hinst, string lpszCmdLine, int nCmdShow);


		/// <summary>
		/// Method to set a printer to Online. 
        /// For more See: http://www.windows-commandline.com/set-offline-printer-online-using-vbs/
		/// </summary>
		/// <param name="printerName">Name of the printer.</param>
		/// <returns></returns>
		public static int SetPrinterOnline(string printerName)
		{
			try
			{
                // /Xs changes a printer setting, /q suppresses messages and /n names the printer,
                // quoted so names with spaces survive, e.g. /Xs /q /n "Lab 1" attributes
                // -WorkOffline. A nonzero PrintUIEntry result, the call's failure, gives 1.
                if (PrintUIEntry(IntPtr.Zero, IntPtr.Zero, "/Xs /q /n \"" + printerName + "\" attributes -WorkOffline", 0) != 0) return 1;
				return 0;
			}
			catch
			{
				return 1;
			}
		}

		/// <summary>
		/// Method for search all printers, selected by a specific Printer Port.
		/// </summary>
		/// <param name="port">Name of the port.</param>
		/// <returns>List of printers which are using the port.</returns>
		internal static List<string> EnumPrintersByPortName(string port)
		{
			// A printer whose key is missing or has no Port value throws inside the inner try and
			// is skipped, so one unreadable printer never stops the scan.
			List<string> printerList = new List<string>();
			RegistryKey subKey = null;
			try
			{
				foreach (string printer in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
				{
					subKey = null;
					try
					{
						// OpenSubKey returns null when no key exists for this printer name, which
						// makes the GetValue call throw and sends the printer to the catch.
						subKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Printers\" + printer
							, Microsoft.Win32.RegistryKeyPermissionCheck.Default
							, RegistryRights.FullControl);
						string valuePort = (string)subKey.GetValue("Port");
						// Exact, case-sensitive match: a requested port "FILE:" does not match a
						// stored "file:".
						if (valuePort.Equals(port)) printerList.Add(printer);
						subKey.Close();
					}
					catch
					{
						if (subKey != null)
							subKey.Close();
					}
				}
				// An empty list means no printer uses the port.
				return printerList;
			}
			catch
			{
				// Only failures outside the per-printer try, such as enumerating
				// InstalledPrinters, end here.
				return null;
			}
		}

		/// <summary>
		/// Method to activate a new printer port for a installed printer.
		/// </summary>
		/// <param name="port">Target port.</param>
		/// <param name="printer">Printer, which should use a target port.</param>
		/// <returns>0 for success, 1 for failure.</returns>
		public static int AttachPrinterToPort(string port, string printer)
		{
			try
			{
				// For port FILE: and printer Lab 1 the command is /Xs /q /n "Lab 1" PortName
				// "FILE:"; as in SetPrinterOnline, a nonzero PrintUIEntry result gives 1.
				if (PrintUIEntry(System.IntPtr.Zero, System.IntPtr.Zero, "/Xs /q /n \"" + printer + "\" PortName \"" + port + "\"", 0) != 0) return 1;
				return 0;
			}
			catch
			{
				return 1;
			}
		}

		/// <summary>
		/// Method to delete all printers using a specific printer driver.
		/// </summary>
		/// <param name="driverName"></param>
		/// <returns></returns>
		public static int DeletePrinterByDriverName(string driverName)
		{
			// One variable serves every printer: each key is closed once its printer is checked,
			// and the finally block closes whichever key was opened last.
			RegistryKey subKey = null;
			try
			{
				foreach (string printer in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
				{
					try
					{
						subKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Printers\" + printer
							, Microsoft.Win32.RegistryKeyPermissionCheck.Default
							, RegistryRights.FullControl);
						string valueDriverName = (string)subKey.GetValue("Printer Driver");
						// Exact, case-sensitive match on the driver name; on a match, /dl deletes
						// the local printer named by /n, quietly because of /q.
						if (valueDriverName.Equals(driverName))
							PrintUIEntry(System.IntPtr.Zero, System.IntPtr.Zero, "/dl /q /n \"" + printer + "\"", 0);
						subKey.Close();
					}
					catch
					{
						// Any per-printer failure, including a missing key or value, only skips
						// that printer.
						if (subKey != null)
							subKey.Close();
					}
				}
				return 0;
			}
			catch (Exception ex)
			{
				// Rethrows as a plain Exception that carries only the message, so the original
				// type and stack trace are not passed on.
				throw new Exception(ex.Message);
			}
			finally
			{
				if (subKey != null)
					subKey.Close();
			}
		}


		/// <summary>
		/// Method to delete all printers using a specific printer port.
		/// </summary>
		/// <param name="portName"></param>
		/// <returns></returns>
		public static int DeletePrinterByPortName(string portName)
		{
			RegistryKey subKey = null;
			try
			{
				foreach (string printer in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
				{
					try
					{
						subKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Printers\" + printer
							, Microsoft.Win32.RegistryKeyPermissionCheck.Default
							, RegistryRights.FullControl);
						// Same scan as DeletePrinterByDriverName, but it matches the Port value
						// instead of Printer Driver.
						string valuePortName = (string)subKey.GetValue("Port");
						if (valuePortName.Equals(portName))
							PrintUIEntry(System.IntPtr.Zero, System.IntPtr.Zero, "/dl /q /n \"" + printer + "\"", 0);
						subKey.Close();
					}
					catch
					{
						if (subKey != null)
							subKey.Close();
					}
				}
				return 0;
			}
			catch (Exception ex)
			{
				throw new Exception(ex.Message);
			}
			finally
			{
				if (subKey != null)
					subKey.Close();
			}
		}


		/// <summary>
		/// Function to create a print queue because of an unknown issue create printer in FX and W8 produces a faulty printer object.
		/// </summary>
		/// <param name="driverName"></param>
		/// <param name="printProcessor"></param>
		/// <param name="portName"></param>
		/// <param name="printerName"></param>
		/// <param name="comment">OPTIONAL: A comment that has to be added to the comments section of the printer object.</param>
		/// <returns></returns>
		public static int CreatePrinterObject(string driverName, string printProcessor, string portName, string printerName, string securityDescriptor = "", string comment = "")
		{
			// Stays zero until AddPrinter succeeds; the finally block uses it to choose between
			// closing the handle and throwing.
			IntPtr hPrinter = IntPtr.Zero;
			try
			{
				try
				{
					IntPtr SecurityDescriptor;
					uint SecurityDescriptorSize;
					PRINTER_INFO_2 printer_info = new PRINTER_INFO_2();
					// A null or empty string leaves pSecurityDescriptor zero, so no descriptor is
					// passed to AddPrinter.
					if (!string.IsNullOrEmpty(securityDescriptor))
					{
						// Converts the SDDL text, e.g. D:(A;;GA;;;BA), into a self-relative binary
						// descriptor whose pointer goes into the struct.
						if (ConvertStringSecurityDescriptorToSecurityDescriptor(securityDescriptor, SDDL_REVISION_1, out SecurityDescriptor, out SecurityDescriptorSize) == false)
						{
							throw new Exception("Invalid Security Descriptor.");
						}
						printer_info.pSecurityDescriptor = SecurityDescriptor;
					}
					printer_info.pPrinterName = printerName;
					printer_info.pPortName = portName;
					printer_info.pDriverName = driverName;
					printer_info.pPrintProcessor = printProcessor;
					printer_info.pComment = comment;
					printer_info.Attributes = 0x00000200; // For local pritners
					// Level 2 tells AddPrinter that the struct is a PRINTER_INFO_2.
					hPrinter = Printing.AddPrinter(null, 2, ref printer_info);
				}
				catch (Exception ex)
				{
					throw new Exception(ex.Message);
				}
			}
			finally
			{
				// Any failure, including an invalid descriptor string, reaches this point with a
				// zero handle, so the exception the caller sees is built from the last Win32
				// error.
				if (hPrinter != IntPtr.Zero)
					Printing.ClosePrinter(hPrinter);
				else
					throw new Exception(new Win32Exception(Marshal.GetLastWin32Error()).Message);
			}
			// Reached only when AddPrinter returned a handle, which the finally block has already
			// closed.
			return 0;
		}

		/// <summary>
		/// Method to change port for a printer which uses a port if a specified registry value from a registry key like "SYSTEM\CurrentControlSet\Control\Print\Monitors\Standard TCP/IP Port\Ports".
		/// </summary>
		/// <param name="monitorPortsRegKey">Printer monitor port registry key</param>
		/// <param name="targetPort">Name of the port which should be used now</param>
		/// <param name="checkSubKeys">Set true to check registry SubKeys for printer ports</param>
		/// <param name="checkSubValues">Set true to check registry key values for printer ports</param>
		/// <returns>0 for success, 1 for failure</returns>
		public static int ChangeNativePrinterPortsByMonitorRegKey(string monitorPortsRegKey, string targetPort, bool checkSubKeys, bool checkSubValues)
		{
			RegistryKey subKey = null;
			try
			{
				string[] valueNames = null;
				subKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(monitorPortsRegKey, Microsoft.Win32.RegistryKeyPermissionCheck.Default, RegistryRights.FullControl);
				if (subKey != null)
				{
					// If both flags are set, the value names read next replace the subkey names.
					if (checkSubKeys) valueNames = subKey.GetSubKeyNames();
					if (checkSubValues) valueNames = subKey.GetValueNames();

					// Work on all printer ports in registry
					foreach (string portName in valueNames)
					{
						List<string> printerList = EnumPrintersByPortName(portName);

						// .. and work on all printers which use the old port.
						foreach (string printer in printerList)
						{
							try
							{
								// AttachPrinterToPort already catches its own exceptions, so every
								// printer on every listed port is sent to targetPort.
								Printing.AttachPrinterToPort(targetPort, printer);
							}
							catch
							{
							}
						}
					}
				}
				// Also returned when the monitor key does not exist, because a null key skips the
				// loop.
				return 0;
			}
			catch
			{
				return 1;
			}
			finally
			{
				if (subKey != null)
					subKey.Close();
			}
		}

		/// <summary>
		/// Method to prepare printer for coming driver uninstallation
		/// </summary>
		public static int SetAllPrintersOnline()
		{
			try
			{
				// Each SetPrinterOnline call catches its own errors, so a failure on one printer
				// does not stop the rest.
				foreach (string printer in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
				{
					Printing.SetPrinterOnline(printer);
				}
				return 0;
			}
			catch
			{
				return 1;
			}
		}

		/// <summary>
		/// Execute command line options of printui.dll for printer driver and printer administration.
		/// </summary>
		/// <param name="command">Command to execute</param>
		/// <param name="replaceWithQuotationMark">String that should be replaced with " if necessary</param>
		/// <returns></returns>
		public static int ExecutePrintUICommand(string command, string replaceWithQuotationMark)
		{
			int ret = 0;
			try
			{
				// Every occurrence of the placeholder becomes a double quote; with placeholder '
				// the command /dl /n 'Lab 1' becomes /dl /n "Lab 1". String.Replace throws for a
				// null or empty placeholder, and that surfaces as an exception here.
				ret = PrintUIEntry(IntPtr.Zero, IntPtr.Zero, command.Replace(replaceWithQuotationMark, "\""), 0);
				// A nonzero PrintUIEntry result counts as failure and is turned into an exception
				// carrying the text of the last Win32 error.
				if (ret != 0) throw new Exception(new Win32Exception(Marshal.GetLastWin32Error()).Message);
				return 0;
			}
			catch (Exception ex)
			{
				throw new Exception(ex.Message);
			}
		}
	}
}
