/*
 * Connects managed custom-action code to the Windows Installer API through a session handle. One
 * method reads a property and parses it as pipe-separated name=value pairs into a dictionary. The
 * other posts a line of text to the installer log as an informational message. Both catch every
 * exception, so errors never reach the caller.
 */
using System;
using System.Text;
using System.Security.Permissions;
using System.Configuration.Install;

namespace MinoNex.Managed.Code.Common
{
	class MSI
	{
		internal static System.Collections.Generic.Dictionary<string, string> FormatCustomActionProperties(IntPtr handle, string propertyName)
		{
			System.Text.StringBuilder _actionDataValue;
			int _actionDataValueCount;

			try
			{
				_actionDataValue = new StringBuilder(256);
				// The count starts at the buffer's capacity, and MsiGetProperty updates it in
				// place.
				_actionDataValueCount = 256;
				// ERROR_MORE_DATA (234): the count now holds the value's length, so a buffer one
				// larger takes the whole value.
				if (NativeMethods.MsiGetProperty(handle, propertyName, _actionDataValue, ref _actionDataValueCount) == 234)
				{
					_actionDataValue = new StringBuilder(++_actionDataValueCount);
					NativeMethods.MsiGetProperty(handle, propertyName, _actionDataValue, ref _actionDataValueCount);
				}

				System.Collections.Generic.Dictionary<string, string> propertyDictionary = new System.Collections.Generic.Dictionary<string, string>();

				//Split up the string passed to the CA into an array
				string[] propertyArray = _actionDataValue.ToString().Split(new char[] { '|' });

                // For "A=1|B=2" this yields A→1 and B→2. An element without '=' (an empty property
                // value included) or a repeated name throws, and the method then returns null.
                foreach (string prop in propertyArray)
				{
					//Add each property to our dictionary, using the property name as the key;
					propertyDictionary.Add(prop.Split(new char[] { '=' })[0], prop.Split(new char[] { '=' })[1]);
				}

				return propertyDictionary;
			}
			catch
			{
				return null;
			}
		}

		internal static void WriteLogEntry(IntPtr handle, string logEntry)
		{
			IntPtr hRecord = IntPtr.Zero;

			try
			{
				StringBuilder formattedActionData = new StringBuilder(logEntry.Length);
				int formattedActionDataCount = logEntry.Length;

				hRecord = NativeMethods.MsiCreateRecord(1);
				NativeMethods.MsiRecordSetString(hRecord, 1, "[INTERNAL]: " + logEntry);
				// Field 0 is the format template, so [1] expands to the prefixed text held in
				// field 1.
				NativeMethods.MsiRecordSetString(hRecord, 0, "[1]");
				NativeMethods.MsiFormatRecord(handle, hRecord, formattedActionData, ref formattedActionDataCount);
				NativeMethods.MsiProcessMessage(handle, NativeMethods.INSTALLMESSAGE.INSTALLMESSAGE_INFO, hRecord);
			}
			catch
			{
			}
			finally
			{
				if (!hRecord.Equals(IntPtr.Zero))
				{
					NativeMethods.MsiCloseHandle(hRecord);
				}
			}
		}
	}
}
