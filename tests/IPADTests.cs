/*
 * Exercises IPAD end to end against the PIN pad simulated in stubs/NativeWin32.cs. Each Pad is
 * built with the customer's lines, and each command that waits for the customer consumes one of
 * them, in call order. Next<T> returns the next event of type T, and Log holds the console output,
 * where the simulated device prints each command's bytes as hyphenated hex. Each test therefore
 * checks both the parsed event data and the exact bytes IPAD sent. The last tests cover the error
 * paths: missing paths, an unplugged device, refused commands and failed block opens.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using IPADLib;
using Xunit;

namespace IPADLib.Tests
{
	/// <summary>
	/// One test for each task of the library, through IPAD connected to the stand-in, then the
	/// error paths the tasks rest on.
	/// </summary>
	public class IPADTests
	{
		/// <summary>
		/// Track1 is longer than the 59 characters one report 35 can carry (64 bytes less the 5
		/// header bytes). It therefore arrives over two reports with track number 1, which CardData
		/// appends.
		/// </summary>
		const string Track1 = "%B4111111111111111^DOE/JOHN                  ^3012101000000000000000000000000?";
		const string Track2 = ";4111111111111111=30121010000000000000?";

		[Fact]
		public void ConnectReadsTheIdentityAndCloseReleasesIt()
		{
			using (Pad pad = new Pad())
			{
				Assert.True(File.Exists(pad.IPAD.DevicePath));
				Assert.Equal("IPADLib", pad.IPAD.Mfg);
				Assert.Equal("IPAD stand-in", pad.IPAD.Product);
				Assert.Equal("00000001", pad.IPAD.Serial);
				// FWVersion, FWBuild and Capabilities come from HidD_GetIndexedString indexes 4, 5
				// and 6, and the 64-byte lengths come from HidP_GetCaps.
				Assert.Equal("1.00", pad.IPAD.FWVersion);
				Assert.Equal("0001", pad.IPAD.FWBuild);
				Assert.Equal("MSR,PIN,SIG,ICC", pad.IPAD.Capabilities);
				Assert.Equal(0x0100, pad.IPAD.Version);
				Assert.Equal(64, pad.IPAD.InputReportLength);
				Assert.Equal(64, pad.IPAD.FeatureReportLength);
				// The handle is released: a command after Close fails.
				pad.IPAD.Close();
				Assert.Throws<IPADException>(() => pad.IPAD.GetStatus());
			}
		}

		[Fact]
		public void UnpluggingTheDeviceReleasesItsHandle()
		{
			using (Pad pad = new Pad("unplug"))
			{
				// The only line is "unplug". The card request reads it, the device closes its
				// FIFO, HidD_SetFeature returns false, and IPAD throws.
				Assert.Throws<IPADException>(() => pad.IPAD.RequestCard(30, IPAD.CardMsg.SwipeCard, IPAD.Buzzer.OneShortBuzz));
				// The read thread finds the device gone and disposes the IPAD itself.
				for (int wait = 0; wait < 50 && !pad.Log.Contains("IPAD stand-in: handle closed"); wait++)
					Thread.Sleep(100);
				// The loop waits up to 50 × 100 ms, five seconds, for CloseHandle to log its line.
				Assert.Contains("IPAD stand-in: handle closed", pad.Log);
			}
		}

		[Fact]
		public void ConnectWithoutAPathOrADeviceFails()
		{
			Assert.Throws<ArgumentNullException>(() => new IPAD().Connect(null));
			Assert.Throws<ArgumentNullException>(() => new IPAD().Connect(""));
			// A missing file makes CreateFile return InvalidHandleValue, which surfaces as a plain
			// Exception, not an IPADException.
			Exception e = Assert.Throws<Exception>(() => new IPAD().Connect(Path.Combine(Path.GetTempPath(), "no-such-ipad")));
			Assert.Equal("Could not find IPAD.", e.Message);
		}

		[Fact]
		public void CardSwipeBringsTheTracks()
		{
			// Splitting on '|' gives three tracks, the last one empty. Track 3 then goes as a
			// single report 35 with count 0 and the last flag set, which completes the card.
			using (Pad pad = new Pad("card " + Track1 + "|" + Track2 + "|"))
			{
				pad.IPAD.RequestCard(30, IPAD.CardMsg.SwipeCard, IPAD.Buzzer.OneShortBuzz);
				CardData card = pad.Next<CardRequestCompleteEventArgs>().Card;
				Assert.Equal(0, card.SW1);
				// Track 1 is longer than one report.
				Assert.Equal(Track1, card.Track1);
				Assert.Equal(Track2, card.Track2);
				Assert.Equal("", card.Track3);
			}
		}

		[Fact]
		public void CardRequestEndedByTheCustomerComesAtOnceWithoutTracks()
		{
			using (Pad pad = new Pad("cancel", "timeout"))
			{
				// "cancel" makes Customer return null with UserCancel. Report 34 carries that
				// status and no report 35 follows, yet the event still arrives.
				pad.IPAD.RequestCard(30, IPAD.CardMsg.SwipeCard, IPAD.Buzzer.OneShortBuzz);
				CardData card = pad.Next<CardRequestCompleteEventArgs>().Card;
				Assert.Equal((byte)IPAD.Status.UserCancel, card.SW1);
				Assert.Equal("", card.Track1 + card.Track2 + card.Track3);
				pad.IPAD.RequestManualCardData(30, IPAD.Buzzer.OneShortBuzz);
				// "timeout" is not a card line, so the manual request ends with Timeout.
				Assert.Equal((byte)IPAD.Status.Timeout, pad.Next<CardRequestCompleteEventArgs>().Card.SW1);
			}
		}

		[Fact]
		public void ManualCardEntryBringsTheTracks()
		{
			using (Pad pad = new Pad("card |" + Track2 + "|", "card ||;123?"))
			{
				pad.IPAD.RequestManualCardData(30, IPAD.Buzzer.OneShortBuzz);
				Assert.Equal(Track2, pad.Next<CardRequestCompleteEventArgs>().Card.Track2);
				pad.IPAD.RequestManualCardData(30, 1, IPAD.Buzzer.OneShortBuzz);
				Assert.Equal(";123?", pad.Next<CardRequestCompleteEventArgs>().Card.Track3);
				Assert.Contains("IPAD stand-in: 11-1E-01-00", pad.Log);
			}
		}

		[Fact]
		public void PINEntryBringsTheKSNAndThePINBlockOfThePAN()
		{
			using (Pad pad = new Pad("pin 1234"))
			{
				// The PAN must be sent first. PINBlock takes its 12 rightmost digits before the
				// last one, here 111111111111, for the PAN field.
				pad.IPAD.SendPAN("4111111111111111");
				pad.IPAD.RequestPIN(30, IPAD.PinMsg.EnterPIN, 4, 12, IPAD.Buzzer.OneShortBuzz, 0);
				PINRequestCompleteEventArgs e = pad.Next<PINRequestCompleteEventArgs>();
				Assert.Equal(0, e.Status);
				Assert.Equal(10, e.KSN.Length);
				// ISO 9564 format 0: 041234FFFFFFFFFF xor 0000111111111111
				Assert.Equal(new byte[] { 0x04, 0x12, 0x25, 0xEE, 0xEE, 0xEE, 0xEE, 0xEE }, e.PINBlock);
				// Minimum digits in the low nibble, maximum in the high one.
				Assert.Contains("IPAD stand-in: 04-1E-00-C4-00-00", pad.Log);
			}
		}

		[Fact]
		public void PromptsBringTheKeyPressed()
		{
			using (Pad pad = new Pad("key 4", "key 1", "key 2"))
			{
				// Each prompt consumes one "key" line, and Key is the number parsed from it.
				pad.IPAD.GetResponse(30, IPAD.ResponseMsg.AmountOK, IPAD.KeyMask.Right | IPAD.KeyMask.Enter, IPAD.Buzzer.OneShortBuzz);
				Assert.Equal(4, pad.Next<GetKeyCompleteEventArgs>().Key);
				pad.IPAD.SelectCreditDebit(30, IPAD.Buzzer.OneShortBuzz);
				Assert.Equal(1, pad.Next<GetKeyCompleteEventArgs>().Key);
				pad.IPAD.ConfirmAmount(30, IPAD.Buzzer.OneShortBuzz);
				GetKeyCompleteEventArgs e = pad.Next<GetKeyCompleteEventArgs>();
				Assert.Equal(0, e.Status);
				Assert.Equal(2, e.Key);
				Assert.Contains("IPAD stand-in: 06-1E-01-0C-00", pad.Log);
			}
		}

		[Fact]
		public void DisplayIsAnswered()
		{
			using (Pad pad = new Pad())
			{
				pad.IPAD.Display(5, IPAD.DisplayMsg.ThankYou);
				Assert.Equal(0, pad.Next<DisplayCompleteEventArgs>().Status);
			}
		}

		[Fact]
		public void StateFollowsTheTransactionData()
		{
			using (Pad pad = new Pad())
			{
				pad.IPAD.GetStatus();
				Assert.Equal(0, pad.Next<DeviceStateChangeEventArgs>().DeviceState);
				pad.IPAD.SendAmount(IPAD.AmountType.Credit, "10.00");
				pad.IPAD.SendPAN("4111111111111111");
				pad.IPAD.GetStatus();
				DeviceStateChangeEventArgs e = pad.Next<DeviceStateChangeEventArgs>();
				Assert.Equal(1, e.DeviceState);
				// 3 is 0x01 for the amount OR 0x02 for the PAN.
				Assert.Equal(3, e.SessionState);
				pad.IPAD.EndSession();
				pad.IPAD.GetStatus();
				// EndSession clears the amount, PAN, tracks, signature and ATR, so no session flag
				// is left.
				Assert.Equal(0, pad.Next<DeviceStateChangeEventArgs>().SessionState);
			}
		}

		[Fact]
		public void TransactionDataReachesTheDeviceAndItsArgumentsAreChecked()
		{
			using (Pad pad = new Pad())
			{
				pad.IPAD.SendAmount(IPAD.AmountType.Debit, "5");
				pad.IPAD.SendAmount(IPAD.AmountType.Cashback, "7");
				pad.IPAD.SendPAN("41");
				// In command 0x0D, byte 1 is 0 for an amount and 1 for a PAN, and byte 2 is the
				// text length. For an amount, byte 3 is the type (0x68 for Debit, 0x09 for
				// Cashback) and the text starts at byte 4, so "5" is 0x35. The PAN "41" is 0x34
				// 0x31 from byte 3 on.
				Assert.Contains("IPAD stand-in: 0D-00-01-68-35-00", pad.Log);
				Assert.Contains("IPAD stand-in: 0D-00-01-09-37-00", pad.Log);
				Assert.Contains("IPAD stand-in: 0D-01-02-34-31-00", pad.Log);

				Assert.Throws<ArgumentNullException>(() => pad.IPAD.SendAmount(IPAD.AmountType.Credit, null));
				Assert.Throws<ArgumentException>(() => pad.IPAD.SendAmount(IPAD.AmountType.Credit, ""));
				Assert.Throws<ArgumentException>(() => pad.IPAD.SendAmount(IPAD.AmountType.Credit, "123456789012"));
				Assert.Throws<ArgumentNullException>(() => pad.IPAD.SendPAN(null));
				Assert.Throws<ArgumentException>(() => pad.IPAD.SendPAN(""));
			}
		}

		[Fact]
		public void SignatureCaptureBringsTheBytes()
		{
			// 150 bytes go as an open carrying the length bytes 150 and 0, then data packets of
			// 60, 60 and 30 bytes, then a close.
			byte[] signature = Enumerable.Range(0, 150).Select(i => (byte)i).ToArray();
			string hex = BitConverter.ToString(signature).Replace("-", "");
			using (Pad pad = new Pad("sig " + hex, "sig 0102", "sig 03"))
			{
				pad.IPAD.RequestSig(30, IPAD.Buzzer.OneShortBuzz);
				SignatureCaptureCompleteEventArgs e = pad.Next<SignatureCaptureCompleteEventArgs>();
				Assert.Equal(0, e.Status);
				Assert.Equal(signature, e.Data);
				pad.IPAD.RequestSig(30, 2, IPAD.Buzzer.OneShortBuzz);
				Assert.Equal(new byte[] { 1, 2 }, pad.Next<SignatureCaptureCompleteEventArgs>().Data);
				pad.IPAD.CalibrateSigCap(30);
				Assert.Equal(new byte[] { 3 }, pad.Next<SignatureCaptureCompleteEventArgs>().Data);
				Assert.Contains("IPAD stand-in: 12-1E-01-00", pad.Log);
			}
		}

		[Fact]
		public void SignatureCancelledEndsWithNoBytes()
		{
			using (Pad pad = new Pad("cancel"))
			{
				pad.IPAD.RequestSig(30, IPAD.Buzzer.OneShortBuzz);
				SignatureCaptureCompleteEventArgs e = pad.Next<SignatureCaptureCompleteEventArgs>();
				Assert.Equal((byte)IPAD.Status.UserCancel, e.Status);
				// With no signature the event carries an empty array, not null.
				Assert.Empty(e.Data);
			}
		}

		[Fact]
		public void DataEntryBringsTheText()
		{
			// Only the "data " prefix is cut, so the space inside the text stays, and report 33
			// carries length 9.
			using (Pad pad = new Pad("data ZIP 90210"))
			{
				pad.IPAD.RequestDataEntry(30, 1, IPAD.Buzzer.OneShortBuzz);
				DataRequestCompleteEventArgs e = pad.Next<DataRequestCompleteEventArgs>();
				Assert.Equal(0, e.Status);
				Assert.Equal("ZIP 90210", e.Data);
			}
		}

		[Fact]
		public void ChipCardPowersUpAndAnswersAnAPDU()
		{
			byte[] apdu = { 0x00, 0xA4, 0x04, 0x00, 0x07, 0xA0, 0x00, 0x00, 0x00, 0x03, 0x10, 0x10, 0x00 };
			using (Pad pad = new Pad("icc 3B6800000073C84013009000", "apdu 6F0A8407A00000000310109000"))
			{
				Assert.True(pad.IPAD.RequestPowerUpICC(30));
				PowerUpICCCompleteEventArgs up = pad.Next<PowerUpICCCompleteEventArgs>();
				Assert.Equal(0, up.SW1);
				Assert.Equal(new byte[] { 0x3B, 0x68, 0x00, 0x00, 0x00, 0x73, 0xC8, 0x40, 0x13, 0x00, 0x90, 0x00 }, up.ATR);

				pad.IPAD.SendGetICCAPDU(apdu);
				SendGetICCAPDUCompleteEventArgs answer = pad.Next<SendGetICCAPDUCompleteEventArgs>();
				Assert.Equal(new byte[] { 0x6F, 0x0A, 0x84, 0x07, 0xA0, 0x00, 0x00, 0x00, 0x03, 0x10, 0x10, 0x90, 0x00 }, answer.APDU);
				// The command APDU reaches the device as a 13-byte multi-packet block for command
				// 0xA7. Unlike a download, this block brings no UpdateDeviceComplete.
				Assert.Contains("block for 0xA7, 13 bytes: " + BitConverter.ToString(apdu), pad.Log);

				Assert.True(pad.IPAD.RequestPowerDownICC());
			}
		}

		[Fact]
		public void ChipCardNotPoweredUpComesAtOnceWithoutATR()
		{
			using (Pad pad = new Pad("cancel"))
			{
				pad.IPAD.RequestPowerUpICC(30);
				PowerUpICCCompleteEventArgs e = pad.Next<PowerUpICCCompleteEventArgs>();
				// A cancelled power-up reports UserCancel as SW1 and carries no ATR bytes at all.
				Assert.Equal((byte)IPAD.Status.UserCancel, e.SW1);
				Assert.Null(e.ATR);
			}
		}

		[Fact]
		public void BulkDataReachesTheDeviceWhole()
		{
			// 120 bytes fill two packets exactly; 16000 bytes take more than 255 packets.
			byte[] download = Enumerable.Range(0, 120).Select(i => (byte)i).ToArray();
			// 16000 bytes at 60 per packet need 267 data packets. They are numbered 1 to 255 and
			// then 1 to 12, as Packet checks with m_packet % 255 + 1.
			byte[] bitmap = Enumerable.Range(0, 16000).Select(i => (byte)(i * 7)).ToArray();
			using (Pad pad = new Pad())
			{
				// 0x20 is neither the bitmap command nor the APDU command, so the completed block
				// is answered with report 42, raising UpdateDeviceComplete.
				pad.IPAD.SendMultiData(0x20, download);
				UpdateDeviceCompleteEventArgs e = pad.Next<UpdateDeviceCompleteEventArgs>();
				Assert.Equal(0, e.Status);
				// The trailing newline shows that the logged block ends there, with no extra
				// bytes.
				Assert.Contains("block for 0x20, 120 bytes: " + BitConverter.ToString(download) + Environment.NewLine, pad.Log);

				pad.IPAD.SendBitmap(3, 1, bitmap);
				Assert.Contains("block for 0x0C, 16000 bytes: " + BitConverter.ToString(bitmap) + Environment.NewLine, pad.Log);
				Assert.Contains("IPAD stand-in: 0C-02-01", pad.Log);
			}
		}

		[Fact]
		public void OtherDataBlocksAndFailedOpensAreDataBlocks()
		{
			using (Pad pad = new Pad())
			{
				// Key info comes as a data block of type 4, which the library passes on through
				// DataBlockRcvdEvent. Its 10 bytes are the device's KSN.
				pad.IPAD.SendSpecialCmd(new byte[] { 0x0e, 0x00 });
				DataBlockCompleteEventArgs keys = pad.Next<DataBlockCompleteEventArgs>();
				Assert.Equal(0, keys.Status);
				Assert.Equal(10, keys.Data.Length);

				// No signature was captured, so its block fails to open.
				pad.IPAD.SendSpecialCmd(new byte[] { 0x13, 0x00 });
				DataBlockCompleteEventArgs failed = pad.Next<DataBlockCompleteEventArgs>();
				Assert.Equal((byte)IPAD.Status.Err_NotValidParam, failed.Status);
				Assert.Equal((byte)IPAD.DataType.SignatureCapture, failed.Type);
				// A failed open carries no bytes, so Data is empty, not null.
				Assert.Empty(failed.Data);
			}
		}

		[Fact]
		public void SessionControlIsAcknowledgedAndTheConfigurationReadBack()
		{
			using (Pad pad = new Pad())
			{
				pad.IPAD.CancelOperation();
				pad.IPAD.EndSession();
				pad.IPAD.EndSession(3);
				// Command 0x09 stores up to 8 configuration bytes. GetUserConfig reads feature
				// report 9 back, with the report ID first.
				pad.IPAD.SendSpecialCmd(new byte[] { 0x09, 1, 2, 3, 4, 5, 6, 7, 8 });
				Assert.Equal(new byte[] { 0x09, 1, 2, 3, 4, 5, 6, 7, 8 }, pad.IPAD.GetUserConfig());
				Assert.Contains("IPAD stand-in: 02-03", pad.Log);
			}
		}

		[Fact]
		public void ACommandTheDeviceRefusesThrows()
		{
			using (Pad pad = new Pad())
			{
				// 0x7F matches no command, so the device acknowledges it with Err_NotValidParam,
				// shown as 0x82. 127 is the command byte in decimal.
				IPADException e = Assert.Throws<IPADException>(() => pad.IPAD.SendSpecialCmd(new byte[] { 0x7f, 0x00 }));
				Assert.Equal("IPAD Command 127 failed with device error = 0x82", e.Message);
			}
		}

		[Fact]
		public void COMSourceInterfaceHasEveryEvent()
		{
			EventInfo[] events = typeof(IPAD).GetEvents();
			// Equal counts, together with a match for every event, mean the interface has exactly
			// one method per event.
			Assert.Equal(events.Length, typeof(IPADEvents).GetMethods().Length);
			foreach (EventInfo e in events)
			{
				MethodInfo invoke = e.EventHandlerType.GetMethod("Invoke");
				// The lookup uses the parameter types of the event delegate's Invoke, so a method
				// with the right name but another signature fails.
				MethodInfo method = typeof(IPADEvents).GetMethod(e.Name, invoke.GetParameters().Select(p => p.ParameterType).ToArray());
				Assert.True(method != null, e.Name);
			}
		}
	}
}
