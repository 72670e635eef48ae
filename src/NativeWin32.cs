/*
 * Declares the kernel32 and hid.dll entry points used to open the PIN pad, read its identity
 * strings and report sizes, and exchange feature reports. They are protected static members of an
 * abstract class, so only derived classes reach them. SetLastError lets a caller read the Win32
 * error with Marshal.GetLastWin32Error after a failed call.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace IPADLib
{
	/// <summary>
	/// The Windows API that HIDDevice calls: kernel32 for the device handle, hid.dll for the
	/// HID strings, capabilities and feature reports.
	/// </summary>
	public abstract class NativeWin32
	{
		/// <summary>
		/// Returned by CreateFile when the device could not be opened.
		/// </summary>
		protected static readonly IntPtr InvalidHandleValue = new IntPtr(-1);

		#region kernel32
		/// <summary>
		/// CharSet.Auto maps to CreateFileW on Windows NT systems. A failed open returns
		/// InvalidHandleValue, not zero.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		protected static extern IntPtr CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode,
			IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

		/// <summary>
		/// Returns nonzero on success.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true)]
		protected static extern int CloseHandle(IntPtr hFile);
		#endregion

		#region hid.dll
		/// <summary>
		/// The HID string calls fill buffer with UTF-16 text. bufferLength counts bytes, so it may
		/// be at most twice the StringBuilder's capacity.
		/// </summary>
		[DllImport("hid.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		protected static extern bool HidD_GetManufacturerString(IntPtr hDevice, StringBuilder buffer, int bufferLength);

		[DllImport("hid.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		protected static extern bool HidD_GetProductString(IntPtr hDevice, StringBuilder buffer, int bufferLength);

		[DllImport("hid.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		protected static extern bool HidD_GetSerialNumberString(IntPtr hDevice, StringBuilder buffer, int bufferLength);

		[DllImport("hid.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		protected static extern bool HidD_GetIndexedString(IntPtr hDevice, int stringIndex, StringBuilder buffer, int bufferLength);

		[DllImport("hid.dll", SetLastError = true)]
		protected static extern bool HidD_GetAttributes(IntPtr hDevice, out HidAttributes attributes);

		/// <summary>
		/// Preparsed data obtained here must be released with HidD_FreePreparsedData once
		/// HidP_GetCaps and HidP_GetValueCaps are done with it.
		/// </summary>
		[DllImport("hid.dll", SetLastError = true)]
		protected static extern bool HidD_GetPreparsedData(IntPtr hDevice, out IntPtr preparsedData);

		[DllImport("hid.dll", SetLastError = true)]
		protected static extern bool HidD_FreePreparsedData(ref IntPtr preparsedData);

		[DllImport("hid.dll", SetLastError = true)]
		protected static extern int HidP_GetCaps(IntPtr preparsedData, out HidCaps capabilities);

		[DllImport("hid.dll", SetLastError = true)]
		protected static extern int HidP_GetValueCaps(int reportType, [In, Out] HidP_Value_Caps[] valueCaps,
			ref ushort valueCapsLength, IntPtr preparsedData);

		/// <summary>
		/// reportBuffer[0] holds the report ID, and the length must match the feature report length
		/// from HidP_GetCaps.
		/// </summary>
		[DllImport("hid.dll", SetLastError = true)]
		protected static extern bool HidD_GetFeature(IntPtr hDevice, byte[] reportBuffer, int reportBufferLength);

		[DllImport("hid.dll", SetLastError = true)]
		protected static extern bool HidD_SetFeature(IntPtr hDevice, byte[] reportBuffer, int reportBufferLength);
		#endregion
	}
}
