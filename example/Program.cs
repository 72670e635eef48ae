/*
 * Runs one purchase on a PIN pad from the console. Main attaches a printing handler to each of the
 * eleven IPAD events, connects to the device path given as the first argument, then sends the
 * requests in order and calls Wait after each one. Every handler prints its event and sets
 * m_answered, which Wait consumes, so the main thread and the thread raising events take turns:
 * one request, one answer. The PAN cut from track 2 of the card read is kept in m_pan and sent
 * back before the PIN request.
 */
using System;
using System.Threading;
using IPADLib;

namespace IPADExample
{
	/// <summary>
	/// Runs one sale on the IPAD at the path given, printing what each event brings.
	/// </summary>
	class Program
	{
		/// <summary>
		/// Auto-reset: each Wait consumes one signal, and a Set while it is already signalled adds
		/// nothing.
		/// </summary>
		static AutoResetEvent m_answered = new AutoResetEvent(false);
		static string m_pan = "";

		static int Main(string[] args)
		{
			IPAD ipad = new IPAD();
			ipad.CardRequestCompleteEvent += (s, e) =>
			{
				// The PAN lies between the first character and '='. For
				// ";4111111111111111=3012..." end is 17, and Substring(1, 16) gives
				// 4111111111111111. Without '=', end is -1 and m_pan keeps its earlier value.
				int end = e.Card.Track2.IndexOf('=');
				if (end > 1)
					m_pan = e.Card.Track2.Substring(1, end - 1);
				Answered("Card: status {0}, track 1 {1}, track 2 {2}, track 3 {3}", e.Card.SW1, e.Card.Track1, e.Card.Track2, e.Card.Track3);
			};
			ipad.PINRequestCompleteEvent += (s, e) => Answered("PIN: status {0}, KSN {1}, PIN block {2}", e.Status, Hex(e.KSN), Hex(e.PINBlock));
			ipad.GetKeyCompleteEvent += (s, e) => Answered("Key: status {0}, key {1}", e.Status, e.Key);
			ipad.SignatureCaptureCompleteEvent += (s, e) => Answered("Signature: status {0}, {1} bytes", e.Status, e.Data.Length);
			ipad.DisplayCompleteEvent += (s, e) => Answered("Display: status {0}", e.Status);
			ipad.StateChangedEvent += (s, e) => Answered("State: device {0}, session {1}, card {2}, chip {3}, signature {4}", e.DeviceState, e.SessionState, e.CardState, e.ICCState, e.SignatureState);
			ipad.PowerUpICCCompleteEvent += (s, e) => Answered("Chip power up: {0:X2}{1:X2}, ATR {2}", e.SW1, e.SW2, Hex(e.ATR));
			ipad.SetGetICCAPDUCompleteEvent += (s, e) => Answered("APDU: status {0}, response {1}", e.Status, Hex(e.APDU));
			ipad.DataRequestCompleteEvent += (s, e) => Answered("Data: status {0}, {1}", e.Status, e.Data);
			ipad.DataBlockRcvdEvent += (s, e) => Answered("Data block: status {0}, type {1}, {2}", e.Status, e.Type, Hex(e.Data));
			ipad.UpdateDeviceCompleteEvent += (s, e) => Answered("Update: status {0}, result {1}", e.Status, e.Result);

			try
			{
				// With no argument this passes null, which Connect rejects with
				// ArgumentNullException; that error, like a path that opens no device, ends the
				// program with exit code 1.
				ipad.Connect(args.Length > 0 ? args[0] : null);
			}
			catch (Exception e)
			{
				Console.WriteLine(e.Message);
				return 1;
			}
			Console.WriteLine("Connected: {0} {1}, serial {2}, firmware {3} build {4}, {5}", ipad.Mfg, ipad.Product, ipad.Serial, ipad.FWVersion, ipad.FWBuild, ipad.Capabilities);

			ipad.SendAmount(IPAD.AmountType.Purchase, "12.50");
			ipad.RequestCard(30, IPAD.CardMsg.SwipeCard, IPAD.Buzzer.OneShortBuzz);
			Wait();
			// SendPAN rejects an empty string with ArgumentException, so this step needs a track 2
			// whose '=' comes after at least one digit.
			ipad.SendPAN(m_pan);
			ipad.RequestPIN(30, IPAD.PinMsg.EnterPINAmount, 4, 12, IPAD.Buzzer.OneShortBuzz, 0);
			Wait();
			ipad.ConfirmAmount(30, IPAD.Buzzer.OneShortBuzz);
			Wait();
			ipad.RequestSig(30, IPAD.Buzzer.TwoShortBuzzes);
			Wait();
			ipad.Display(5, IPAD.DisplayMsg.Approved);
			Wait();
			ipad.GetStatus();
			Wait();
			ipad.RequestPowerUpICC(30);
			Wait();
			ipad.SendGetICCAPDU(new byte[] { 0x00, 0xA4, 0x04, 0x00, 0x0E, 0x31, 0x50, 0x41, 0x59, 0x2E, 0x53, 0x59, 0x53, 0x2E, 0x44, 0x44, 0x46, 0x30, 0x31, 0x00 });
			Wait();
			ipad.EndSession();
			ipad.Close();
			return 0;
		}

		static void Answered(string format, params object[] args)
		{
			Console.WriteLine(format, args);
			m_answered.Set();
		}

		static void Wait()
		{
			// After 60 seconds without an event the step is reported, and the next request is sent
			// anyway.
			if (!m_answered.WaitOne(60000))
				Console.WriteLine("No answer from the IPAD.");
		}

		static string Hex(byte[] data)
		{
			// A null ATR after a failed power-up prints as "none". { 0x3B, 0x68 } prints as
			// "3B68".
			return data == null ? "none" : BitConverter.ToString(data).Replace("-", "");
		}
	}
}
