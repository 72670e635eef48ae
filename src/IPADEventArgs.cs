using System;
using System.Text;

namespace IPADLib
{
	#region Event Handlers
	public delegate void PINRequestCompleteEventHandler(object sender, PINRequestCompleteEventArgs e);
	public delegate void CardRequestCompleteEventHandler(object sender, CardRequestCompleteEventArgs e);
	public delegate void GetKeyCompleteEventHandler(object sender, GetKeyCompleteEventArgs e);
	public delegate void DisplayCompleteEventHandler(object sender, DisplayCompleteEventArgs e);
	public delegate void DeviceStateChangedEventHandler(object sender, DeviceStateChangeEventArgs e);
	public delegate void DataBlockEventHandler(object sender, DataBlockCompleteEventArgs e);
	public delegate void SignatureCaptureEventHandler(object sender, SignatureCaptureCompleteEventArgs e);
	public delegate void UpdateDeviceCompleteEventHandler(object sender, UpdateDeviceCompleteEventArgs e);
	public delegate void DataRequestCompleteEventHandler(object sender, DataRequestCompleteEventArgs e);
	public delegate void PowerUpICCCompleteEventHandler(object sender, PowerUpICCCompleteEventArgs e);
	public delegate void SendGetICCAPDUCompleteEventHandler(object sender, SendGetICCAPDUCompleteEventArgs e);
	#endregion

	/// <summary>
	/// Report 32, the device state: byte 1 device state (0 idle, 1 in a session), byte 2 session
	/// state (flags: 0x01 amount sent, 0x02 PAN sent), byte 3 card state (1 when card data is
	/// held), byte 4 chip card state (1 when powered up), byte 5 signature state (1 when a
	/// signature is held).
	/// </summary>
	public class DeviceStateChangeEventArgs : EventArgs
	{
		private byte m_deviceState;
		private byte m_sessionState;
		private byte m_cardState;
		private byte m_iccState;
		private byte m_sigState;

		public DeviceStateChangeEventArgs(byte deviceState, byte sessionState, byte cardState, byte iccState, byte sigState)
		{
			m_deviceState = deviceState;
			m_sessionState = sessionState;
			m_cardState = cardState;
			m_iccState = iccState;
			m_sigState = sigState;
		}

		public byte DeviceState
		{get {return m_deviceState;}}

		public byte SessionState
		{get {return m_sessionState;}}

		public byte CardState
		{get {return m_cardState;}}

		public byte ICCState
		{get {return m_iccState;}}

		public byte SignatureState
		{get {return m_sigState;}}
	}

	/// <summary>
	/// Report 33, user data entry complete: byte 1 status, byte 2 the length n of the text,
	/// bytes 3 to 3+n the text entered, in ASCII.
	/// </summary>
	public class DataRequestCompleteEventArgs : EventArgs
	{
		private byte m_status;
		private string m_data;

		public DataRequestCompleteEventArgs(byte[] report)
		{
			m_status = report[1];
			m_data = Encoding.ASCII.GetString(report, 3, report[2]);
		}

		public byte Status
		{get {return m_status;}}

		public string Data
		{get {return m_data;}}
	}

	/// <summary>
	/// Report 36, PIN entry complete: byte 1 status, bytes 2 to 11 the KSN, bytes 12 to 19 the
	/// encrypted PIN block.
	/// </summary>
	public class PINRequestCompleteEventArgs : EventArgs
	{
		private byte m_status;
		private byte[] m_ksn = new byte[10];
		private byte[] m_pinBlock = new byte[8];

		public PINRequestCompleteEventArgs(byte[] report)
		{
			m_status = report[1];
			Array.Copy(report, 2, m_ksn, 0, m_ksn.Length);
			Array.Copy(report, 12, m_pinBlock, 0, m_pinBlock.Length);
		}

		public byte Status
		{get {return m_status;}}

		public byte[] KSN
		{get {return m_ksn;}}

		public byte[] PINBlock
		{get {return m_pinBlock;}}
	}

	/// <summary>
	/// A card read or manual entry has completed, with or without its tracks.
	/// </summary>
	public class CardRequestCompleteEventArgs : EventArgs
	{
		private CardData m_card;

		public CardRequestCompleteEventArgs(CardData card)
		{
			m_card = card;
		}

		public CardData Card
		{get {return m_card;}}
	}

	/// <summary>
	/// Report 37, a prompt has been answered: the status and the key pressed.
	/// </summary>
	public class GetKeyCompleteEventArgs : EventArgs
	{
		private byte m_status;
		private byte m_key;

		public GetKeyCompleteEventArgs(byte status, byte key)
		{
			m_status = status;
			m_key = key;
		}

		public byte Status
		{get {return m_status;}}

		public byte Key
		{get {return m_key;}}
	}

	/// <summary>
	/// Report 39, a message has been displayed.
	/// </summary>
	public class DisplayCompleteEventArgs : EventArgs
	{
		private byte m_status;

		public DisplayCompleteEventArgs(byte status)
		{
			m_status = status;
		}

		public byte Status
		{get {return m_status;}}
	}

	/// <summary>
	/// A signature capture has completed, with the signature bytes (empty when there are none).
	/// </summary>
	public class SignatureCaptureCompleteEventArgs : EventArgs
	{
		private byte m_status;
		private byte[] m_data;

		public SignatureCaptureCompleteEventArgs(byte status, byte[] data)
		{
			m_status = status;
			m_data = data;
		}

		public byte Status
		{get {return m_status;}}

		public byte[] Data
		{get {return m_data;}}
	}

	/// <summary>
	/// A data block of a type the library does not handle itself, or one whose open failed.
	/// </summary>
	public class DataBlockCompleteEventArgs : EventArgs
	{
		private byte m_status;
		private byte m_type;
		private byte[] m_data;

		public DataBlockCompleteEventArgs(byte status, byte type, byte[] data)
		{
			m_status = status;
			m_type = type;
			m_data = data;
		}

		public byte Status
		{get {return m_status;}}

		public byte Type
		{get {return m_type;}}

		public byte[] Data
		{get {return m_data;}}
	}

	/// <summary>
	/// A chip card power up has completed: the status bytes and the ATR (null on failure).
	/// </summary>
	public class PowerUpICCCompleteEventArgs : EventArgs
	{
		private byte m_sw1;
		private byte m_sw2;
		private byte[] m_atr;

		public PowerUpICCCompleteEventArgs(byte sw1, byte sw2, byte[] atr)
		{
			m_sw1 = sw1;
			m_sw2 = sw2;
			m_atr = atr;
		}

		public byte SW1
		{get {return m_sw1;}}

		public byte SW2
		{get {return m_sw2;}}

		public byte[] ATR
		{get {return m_atr;}}
	}

	/// <summary>
	/// The chip card has answered an APDU: the status and the response APDU.
	/// </summary>
	public class SendGetICCAPDUCompleteEventArgs : EventArgs
	{
		private byte m_status;
		private byte[] m_apdu;

		public SendGetICCAPDUCompleteEventArgs(byte status, byte[] apdu)
		{
			m_status = status;
			m_apdu = apdu;
		}

		public byte Status
		{get {return m_status;}}

		public byte[] APDU
		{get {return m_apdu;}}
	}

	/// <summary>
	/// Report 42, a download to the device has completed: byte 1 status, byte 2 the kind of
	/// transfer (UpdateDeviceMsg), byte 3 the device's result code for it.
	/// </summary>
	public class UpdateDeviceCompleteEventArgs : EventArgs
	{
		private byte m_status;
		private byte m_result;

		public UpdateDeviceCompleteEventArgs(byte status, byte result)
		{
			m_status = status;
			m_result = result;
		}

		public byte Status
		{get {return m_status;}}

		public byte Result
		{get {return m_result;}}
	}
}
