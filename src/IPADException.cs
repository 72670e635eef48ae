/*
 * Wraps IPAD failures in one exception type, whose factory methods format the message and may
 * append the last Win32 error code.
 */
using System;
using System.Runtime.InteropServices;

namespace IPADLib
{
	/// <summary>
	/// Exception raised by IPAD device operations.
	/// </summary>
	public class IPADException : ApplicationException
	{
		public IPADException(string strMessage)
			: base(strMessage)
		{
		}
		public static IPADException GenerateWithWinError(string strMessage)
		{
			// The error code is written as eight hex digits, so 5 becomes 00000005.
			return new IPADException(string.Format("Msg:{0} WinEr:{1:X8}", strMessage, Marshal.GetLastWin32Error()));
		}
		public static IPADException GenerateError(string strMessage)
		{
			return new IPADException(string.Format("Msg:{0}", strMessage));
		}

	}
}
