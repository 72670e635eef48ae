// Stand-in for the Windows HID API (kernel32, hid.dll) and for the PIN pad behind it, for
// machines with neither. It is compiled instead of src/NativeWin32.cs when the build is not for
// Windows (see src/IPADLib.csproj), with the same members, so HIDDevice and IPAD run unchanged.
//
// The device is a plain PIN pad: a device path names a text file whose lines are what the
// customer does, one line each time the device waits for the customer:
//   card <track1>|<track2>|<track3>   pin <digits>   key <n>   data <text>
//   sig <hex>   icc <hex ATR>   apdu <hex response>   cancel   timeout   unplug
// A line of another kind, or none, is a timeout. At unplug the device goes away: the command
// that waited fails, and so does the read pending on its handle. The input reports go to
// HIDDevice's read thread through a FIFO, since Mono's FileStream takes only handles that Mono
// opened itself. There is no encryption: the PIN block is the clear ISO 9564 format 0 block.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace IPADLib
{
	/// <summary>
	/// Stand-in for the Windows API that HIDDevice calls, with a plain PIN pad behind it.
	/// </summary>
	public abstract class NativeWin32
	{
		protected static readonly IntPtr InvalidHandleValue = new IntPtr(-1);

		private const int ReportLength = 64;
		private static Dictionary<IntPtr, Device> m_devices = new Dictionary<IntPtr, Device>();

		[DllImport("libc", SetLastError = true)]
		private static extern int mkfifo(string path, uint mode);

		#region kernel32
		protected static IntPtr CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode,
			IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile)
		{
			if (!File.Exists(lpFileName))
				return InvalidHandleValue;
			Device device = new Device(lpFileName);
			lock (m_devices)
				m_devices[device.Handle] = device;
			return device.Handle;
		}

		protected static int CloseHandle(IntPtr hFile)
		{
			Find(hFile).Close();
			lock (m_devices)
				m_devices.Remove(hFile);
			Console.WriteLine("IPAD stand-in: handle closed");
			return 1;
		}
		#endregion

		#region hid.dll
		protected static bool HidD_GetManufacturerString(IntPtr hDevice, StringBuilder buffer, int bufferLength)
		{
			return SetString(buffer, "IPADLib");
		}

		protected static bool HidD_GetProductString(IntPtr hDevice, StringBuilder buffer, int bufferLength)
		{
			return SetString(buffer, "IPAD stand-in");
		}

		protected static bool HidD_GetSerialNumberString(IntPtr hDevice, StringBuilder buffer, int bufferLength)
		{
			return SetString(buffer, "00000001");
		}

		protected static bool HidD_GetIndexedString(IntPtr hDevice, int stringIndex, StringBuilder buffer, int bufferLength)
		{
			// 4 firmware version, 5 firmware build, 6 capabilities
			string[] strings = { "1.00", "0001", "MSR,PIN,SIG,ICC" };
			return stringIndex >= 4 && stringIndex <= 6 && SetString(buffer, strings[stringIndex - 4]);
		}

		protected static bool HidD_GetAttributes(IntPtr hDevice, out HidAttributes attributes)
		{
			attributes = new HidAttributes();
			attributes.Size = (uint)Marshal.SizeOf(attributes);
			attributes.VersionNumber = 0x0100;
			return true;
		}

		protected static bool HidD_GetPreparsedData(IntPtr hDevice, out IntPtr preparsedData)
		{
			preparsedData = hDevice;
			return true;
		}

		protected static bool HidD_FreePreparsedData(ref IntPtr preparsedData)
		{
			return true;
		}

		protected static int HidP_GetCaps(IntPtr preparsedData, out HidCaps capabilities)
		{
			capabilities = new HidCaps();
			capabilities.InputReportByteLength = ReportLength;
			capabilities.OutputReportByteLength = ReportLength;
			capabilities.FeatureReportByteLength = ReportLength;
			return 0;
		}

		protected static int HidP_GetValueCaps(int reportType, HidP_Value_Caps[] valueCaps,
			ref ushort valueCapsLength, IntPtr preparsedData)
		{
			valueCapsLength = 0;
			return 0;
		}

		protected static bool HidD_GetFeature(IntPtr hDevice, byte[] reportBuffer, int reportBufferLength)
		{
			return Find(hDevice).GetFeature(reportBuffer);
		}

		protected static bool HidD_SetFeature(IntPtr hDevice, byte[] reportBuffer, int reportBufferLength)
		{
			return Find(hDevice).Command(reportBuffer);
		}
		#endregion

		private static bool SetString(StringBuilder buffer, string value)
		{
			buffer.Length = 0;
			buffer.Append(value);
			return true;
		}

		private static Device Find(IntPtr handle)
		{
			lock (m_devices)
				return m_devices[handle];
		}

		private static byte[] Hex(string hex)
		{
			byte[] bytes = new byte[hex.Length / 2];
			for (int i = 0; i < bytes.Length; i++)
				bytes[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
			return bytes;
		}

		/// <summary>
		/// The PIN pad: takes commands, acknowledges them, then sends its input reports.
		/// </summary>
		private class Device
		{
			// Method types of report 34 and the key information block type, as this stand-in sends them
			private const byte SwipeMethod = 0x00;
			private const byte ManualMethod = 0x01;
			private const byte KeyInfoBlock = 0x04;
			private const byte DataPacket = 0x00;

			private string m_dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			private FileStream m_fifo;
			private StreamReader m_customer;
			private List<byte[]> m_reports = new List<byte[]>();
			private byte m_command;
			private IPAD.Status m_status;
			private byte[] m_config = new byte[8];
			private byte[] m_ksn = { 0xFF, 0xFF, 0x98, 0x76, 0x54, 0x32, 0x10, 0xE0, 0x00, 0x00 };
			private bool m_unplugged;

			private string m_amount;
			private string m_pan;
			private string[] m_tracks;
			private byte[] m_sig;
			private byte[] m_atr;

			private MemoryStream m_block;
			private byte m_blockCommand;
			private int m_blockLength;
			private int m_packet;

			public Device(string path)
			{
				m_customer = new StreamReader(path);
				Directory.CreateDirectory(m_dir);
				string fifo = Path.Combine(m_dir, "reports");
				if (mkfifo(fifo, Convert.ToUInt32("600", 8)) != 0)
					throw new IOException("mkfifo failed: " + Marshal.GetLastWin32Error());
				m_fifo = new FileStream(fifo, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
			}

			public IntPtr Handle
			{get {return m_fifo.SafeFileHandle.DangerousGetHandle();}}

			public void Close()
			{
				// One more report ends the read still pending on the FIFO, whose result nobody reads.
				if (!m_unplugged)
				{
					m_fifo.Write(new byte[ReportLength], 0, ReportLength);
					m_fifo.Flush();
				}
				m_fifo.Close();
				m_customer.Close();
				Directory.Delete(m_dir, true);
			}

			/// <summary>
			/// Report 1 acknowledges the last command (status, command), then the reports it
			/// caused are sent. Report 9 is the configuration.
			/// </summary>
			public bool GetFeature(byte[] buffer)
			{
				lock (this)
				{
					if (buffer[0] == 1)
					{
						buffer[1] = (byte)m_status;
						buffer[2] = m_command;
						foreach (byte[] report in m_reports)
							m_fifo.Write(report, 0, report.Length);
						m_fifo.Flush();
						m_reports.Clear();
						return true;
					}
					if (buffer[0] == (byte)IPAD.frep.setconfig)
					{
						Array.Copy(m_config, 0, buffer, 1, Math.Min(m_config.Length, buffer.Length - 1));
						return true;
					}
					return false;
				}
			}

			public bool Command(byte[] buffer)
			{
				lock (this)
				{
					Console.WriteLine("IPAD stand-in: {0}", BitConverter.ToString(buffer));
					m_command = buffer[0];
					m_status = Run(buffer);
					return !m_unplugged;
				}
			}

			private IPAD.Status Run(byte[] buffer)
			{
				string line;
				IPAD.Status status;
				switch ((IPAD.frep)buffer[0])
				{
					case IPAD.frep.endsession:
						m_amount = m_pan = null;
						m_tracks = null;
						m_sig = m_atr = null;
						break;
					case IPAD.frep.cancel:
					case IPAD.frep.sendbitmap:
						break;
					case IPAD.frep.startmsr:
					case IPAD.frep.getmanual:
						line = Customer("card", out status);
						m_tracks = line != null ? line.Split('|') : null;
						Send(34, (byte)status, 0, buffer[0] == (byte)IPAD.frep.startmsr ? SwipeMethod : ManualMethod);
						break;
					case IPAD.frep.getmsrdata:
						for (int track = 1; track <= 3; track++)
						{
							string data = track <= m_tracks.Length ? m_tracks[track - 1] : "";
							int offset = 0;
							do
							{
								int count = Math.Min(data.Length - offset, ReportLength - 5);
								bool last = track == 3 && offset + count == data.Length;
								Encoding.ASCII.GetBytes(data, offset, count, Send(35, 0, (byte)track, (byte)(last ? 1 : 0), (byte)count), 5);
								offset += count;
							}
							while (offset < data.Length);
						}
						break;
					case IPAD.frep.getpin:
						line = Customer("pin", out status);
						byte[] pinReport = Send(36, (byte)status);
						if (line != null)
						{
							m_ksn[9]++;
							m_ksn.CopyTo(pinReport, 2);
							PINBlock(line).CopyTo(pinReport, 12);
						}
						break;
					case IPAD.frep.getsel:
						line = Customer("key", out status);
						Send(37, (byte)status, line != null ? byte.Parse(line) : (byte)0);
						break;
					case IPAD.frep.dspmsg:
						Send(39, 0);
						break;
					case IPAD.frep.getsts:
						Send(32, (byte)(m_amount != null || m_pan != null ? 1 : 0),
							(byte)((m_amount != null ? 0x01 : 0) | (m_pan != null ? 0x02 : 0)),
							(byte)(m_tracks != null ? 1 : 0), (byte)(m_atr != null ? 1 : 0), (byte)(m_sig != null ? 1 : 0));
						break;
					case IPAD.frep.setconfig:
						Array.Copy(buffer, 1, m_config, 0, Math.Min(m_config.Length, buffer.Length - 1));
						break;
					case IPAD.frep.sendtrandata:
						if (buffer[1] == 1)
							m_pan = Encoding.ASCII.GetString(buffer, 3, buffer[2]);
						else
							m_amount = Encoding.ASCII.GetString(buffer, 4, buffer[2]);
						break;
					case IPAD.frep.getkeyinfo:
						SendBlock(KeyInfoBlock, m_ksn, 0);
						break;
					case IPAD.frep.multipkt:
						return Packet(buffer);
					case IPAD.frep.startsig:
						line = Customer("sig", out status);
						m_sig = line != null ? Hex(line) : null;
						int sigLength = m_sig != null ? m_sig.Length : 0;
						Send(40, (byte)status, 0, (byte)sigLength, (byte)(sigLength >> 8));
						break;
					case IPAD.frep.getsigdata:
						SendBlock((byte)IPAD.DataType.SignatureCapture, m_sig, IPAD.Status.Err_NotValidParam);
						break;
					case (IPAD.frep)0x14:		// RequestDataEntry
						line = Customer("data", out status);
						line = line ?? "";
						Encoding.ASCII.GetBytes(line, 0, line.Length, Send(33, (byte)status, (byte)line.Length), 3);
						break;
					case IPAD.frep.getEMVdata:
						SendBlock((byte)IPAD.DataType.EMVPowerUP, m_atr, IPAD.Status.Err_NotValidParam);
						break;
					case IPAD.frep.requestPowerUpDownicc:
						if (buffer[2] != 1)
						{
							m_atr = null;
							break;
						}
						line = Customer("icc", out status);
						m_atr = line != null ? Hex(line) : null;
						Send(34, (byte)status, 0, (byte)IPAD.DataType.GetEMVData_CardActivated);
						break;
					case IPAD.frep.sendgeticcapdu:
						line = Customer("apdu", out status);
						SendBlock((byte)IPAD.DataType.EMVSendGetAPDU, line != null ? Hex(line) : null, status);
						break;
					default:
						return IPAD.Status.Err_NotValidParam;
				}
				return IPAD.Status.OK;
			}

			/// <summary>
			/// One packet of a multi-packet block: packet 0 is the header with the command and
			/// the total length, data packets are numbered 1 to 255 and then from 1 again.
			/// </summary>
			private IPAD.Status Packet(byte[] buffer)
			{
				if (buffer[2] == 0)
				{
					m_blockCommand = buffer[1];
					m_blockLength = BitConverter.ToInt32(buffer, 3);
					m_block = new MemoryStream();
					m_packet = 0;
				}
				else if (buffer[2] != m_packet % 255 + 1)
				{
					return IPAD.Status.Err_NotValidParam;
				}
				else
				{
					m_packet = buffer[2];
					m_block.Write(buffer, 4, buffer[3]);
				}
				if (m_block.Length == m_blockLength)
				{
					Console.WriteLine("IPAD stand-in: block for 0x{0:X2}, {1} bytes: {2}", m_blockCommand, m_blockLength, BitConverter.ToString(m_block.ToArray()));
					// The bitmap and the APDU wait for their own command; any other block is a download.
					if (m_blockCommand != (byte)IPAD.frep.sendbitmap && m_blockCommand != (byte)IPAD.frep.sendgeticcapdu)
						Send(42, 0, (byte)IPAD.UpdateDeviceMsg.USBDownload, 0);
				}
				return IPAD.Status.OK;
			}

			/// <summary>
			/// Takes the customer's next line: its text after the kind when it is of that kind,
			/// else null with the status that the operation ends with.
			/// </summary>
			private string Customer(string kind, out IPAD.Status status)
			{
				string line = m_customer.ReadLine() ?? "timeout";
				if (line == "unplug")
					Unplug();
				status = line == "cancel" ? IPAD.Status.UserCancel : IPAD.Status.Timeout;
				if (!line.StartsWith(kind + " "))
					return null;
				status = IPAD.Status.OK;
				return line.Substring(kind.Length + 1);
			}

			/// <summary>
			/// The device goes away: its handle closes under the read pending on it, one more
			/// report through a writer of its own ends that read, and the next read fails.
			/// </summary>
			private void Unplug()
			{
				using (FileStream writer = new FileStream(m_fifo.Name, FileMode.Open, FileAccess.ReadWrite))
				{
					m_fifo.Close();
					writer.Write(new byte[ReportLength], 0, ReportLength);
				}
				m_unplugged = true;
			}

			/// <summary>
			/// The ISO 9564 format 0 PIN block of these digits and the PAN last sent, not encrypted.
			/// </summary>
			private byte[] PINBlock(string digits)
			{
				string pan = (m_pan ?? "").PadLeft(13, '0');
				byte[] block = Hex(("0" + digits.Length.ToString("X") + digits).PadRight(16, 'F'));
				byte[] panField = Hex("0000" + pan.Substring(pan.Length - 13, 12));
				for (int i = 0; i < block.Length; i++)
					block[i] ^= panField[i];
				return block;
			}

			/// <summary>
			/// A data block (report 41): open with the length, packets of up to 60 bytes, close.
			/// Without data, only an open with the given status.
			/// </summary>
			private void SendBlock(byte type, byte[] data, IPAD.Status failed)
			{
				if (data == null)
				{
					Send(41, type, (byte)IPAD.Method.Open, (byte)failed);
					return;
				}
				Send(41, type, (byte)IPAD.Method.Open, 0, (byte)data.Length, (byte)(data.Length >> 8));
				for (int offset = 0; offset < data.Length; offset += 60)
				{
					int count = Math.Min(60, data.Length - offset);
					Array.Copy(data, offset, Send(41, type, DataPacket, (byte)count), 4, count);
				}
				Send(41, type, (byte)IPAD.Method.Close);
			}

			/// <summary>
			/// Queues an input report that starts with these bytes, to be sent after the
			/// acknowledgement.
			/// </summary>
			private byte[] Send(params byte[] head)
			{
				byte[] report = new byte[ReportLength];
				head.CopyTo(report, 0);
				m_reports.Add(report);
				return report;
			}
		}
	}
}
