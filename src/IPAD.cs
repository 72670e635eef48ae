using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Text;

namespace IPADLib
{
	/// <summary>
	/// IPAD functionality
	/// </summary>
	[ClassInterface(ClassInterfaceType.AutoDual)]
	[ComSourceInterfaces(typeof(IPADEvents))]
	public class IPAD : HIDDevice
	{
		public event PINRequestCompleteEventHandler PINRequestCompleteEvent;
		public event CardRequestCompleteEventHandler CardRequestCompleteEvent;
		public event GetKeyCompleteEventHandler GetKeyCompleteEvent;
		public event DisplayCompleteEventHandler DisplayCompleteEvent;
		public event DeviceStateChangedEventHandler StateChangedEvent;
		public event DataBlockEventHandler DataBlockRcvdEvent;
		public event SignatureCaptureEventHandler SignatureCaptureCompleteEvent;
		public event UpdateDeviceCompleteEventHandler UpdateDeviceCompleteEvent;
		public event DataRequestCompleteEventHandler DataRequestCompleteEvent;
		public event PowerUpICCCompleteEventHandler PowerUpICCCompleteEvent;
		public event SendGetICCAPDUCompleteEventHandler SetGetICCAPDUCompleteEvent;
		
		private CardData card;
		MemoryStream bigbuf;
		byte bigbufsts;
		byte bigbuftype;

		int bigbuflen;

		public IPAD()
		{
		}

		public void Close()
		{
			this.Dispose();
		}

		public void Connect(string path)
		{
			// Both null and empty paths are rejected with ArgumentNullException before any native
			// call is made.
			if (path == null || path == String.Empty)
				throw new System.ArgumentNullException();
			try
			{
				base.Connect(path);
			}
			catch (Exception)
			{
				// Every failure to connect is reported as this one message, and the underlying
				// IPADException detail is not passed on.
				throw new Exception("Could not find IPAD.");
			}
		}

		/// <summary>
		/// This runs on the HIDDevice read thread. Byte 0 of each input report selects the kind of
		/// reply. Events are raised synchronously, so a slow handler delays the next read.
		/// </summary>
		protected override void HandleAsyncInputReport(byte[] data)
		{
			byte cmd = data[0];
			switch (cmd)
			{
				case 32:
					{
						DeviceStateChangeEventArgs args = new DeviceStateChangeEventArgs(data[1], data[2], data[3], data[4], data[5]);
						               
						if (StateChangedEvent != null)
							StateChangedEvent(this, args);

						break;
					}
				case 33: // Data Request Complete
					{
						if (DataRequestCompleteEvent != null)
						{
							DataRequestCompleteEventArgs args = new DataRequestCompleteEventArgs(data);
							DataRequestCompleteEvent(this, args);

						}
						break;
					}
				case 34:
					{
						byte Sub_SW1 = data[1];
						byte Sub_SW2 = data[2];
						byte Method_Type = data[3];
						// For chip data, status bytes 0/0 mean the data is ready, and the library
						// asks for it. The data then arrives as a data block and completes in case
						// 41 under EMVPowerUP. Any other status is reported at once with no data.
						if (Method_Type == (byte)DataType.GetEMVData_AutoActivated || Method_Type == (byte)DataType.GetEMVData_CardActivated)
						{
							if (Sub_SW1 == 0 && Sub_SW2 == 0)
							{
								byte[] feat1 = new byte[2];
								feat1[0] = (byte)frep.getEMVdata;
								SendCommand(feat1);
							}
							else
							{
								if (PowerUpICCCompleteEvent != null)
								{
									PowerUpICCCompleteEventArgs args = new PowerUpICCCompleteEventArgs(Sub_SW1, Sub_SW2, null);
									PowerUpICCCompleteEvent(this, args);
								}
							}

							break;
						}
						else
						{
							// The CardData created here is kept in the card field until the
							// follow-up report (case 35) carries the track data for it. On a
							// nonzero status, no follow-up is requested and the event fires right
							// away.
							card = new CardData(Sub_SW1, Sub_SW2, Method_Type);
							if (Sub_SW1 == 0)		// request data packet if successful
							{
								byte[] feat1 = new byte[2];
								feat1[0] = (byte)frep.getmsrdata;
								SendCommand(feat1);
							}
							else
							{
								if (CardRequestCompleteEvent != null)
								{
									CardRequestCompleteEventArgs args = new CardRequestCompleteEventArgs(card);
									CardRequestCompleteEvent(this, args);
								}
							}
							break;
						}
					}
				case 35: // Msg Data
					{
						// This uses the card set by an earlier report of type 34, so a report of
						// type 35 arriving without one would dereference null.
						if (card.ParseData(data) == false)
							break;
						if (CardRequestCompleteEvent != null)
						{
							CardRequestCompleteEventArgs args = new CardRequestCompleteEventArgs(card);
							CardRequestCompleteEvent(this, args);
						}
						break;
					}
				case 36: // PIN Request Complete
					{

						if (PINRequestCompleteEvent != null)
						{
							PINRequestCompleteEventArgs args = new PINRequestCompleteEventArgs(data);
							PINRequestCompleteEvent(this, args);
						}
						break;
					}
				case 37://  Get Response Complete
					{
						byte Sub_SW1 = data[1];
						byte Sub_SW2 = data[2];
                        
						if (GetKeyCompleteEvent != null)
						{
							GetKeyCompleteEventArgs args = new GetKeyCompleteEventArgs(Sub_SW1, Sub_SW2);
							GetKeyCompleteEvent(this, args);
						}
						break;
					}
				case 39://  Display Complete
					{
						byte Sub_SW1 = data[1];
                        
						if (DisplayCompleteEvent != null)
						{
							DisplayCompleteEventArgs args = new DisplayCompleteEventArgs(Sub_SW1);
							DisplayCompleteEvent(this, args);
						}
						break;
					}
				case 40: // Signature Capture Complete
					{
						byte Sub_SW1 = data[1];
						int dataLen = data[3];
						// The signature length is a little-endian 16-bit value in bytes 3 and 4.
						// For example, bytes 0x20 and 0x01 give 0x0120, which is 288.
						dataLen |= data[4] << 8;
						if (dataLen != 0)
						{
							// Signature data is requested only when it is non-empty and the status
							// is 0 or 2. The bytes then arrive through case 41. Any other case
							// ends with an empty signature.
							if (Sub_SW1 == 0 || Sub_SW1 == 2)
							{
								byte[] feat1 = new byte[2];
								feat1[0] = (byte)frep.getsigdata;
								SendCommand(feat1);
								break;
							}
						}

						if (SignatureCaptureCompleteEvent != null)
						{
							SignatureCaptureCompleteEventArgs args = new SignatureCaptureCompleteEventArgs(Sub_SW1, new byte[0]);
							SignatureCaptureCompleteEvent(this, args);
						}
						break;
					}
				case 41:
					{
						// Data blocks arrive as one open report, then data packets, then a close
						// report. Byte 2 gives which step this report is. The buffer contents are
						// dispatched by the type recorded at open.
						byte method = data[2];

						if (method == (byte)Method.Close)
						{
							// Done receiving data
							// signal done with the collected block
							if (bigbuftype == (byte)DataType.SignatureCapture)
							{
								if (SignatureCaptureCompleteEvent != null)
								{
									SignatureCaptureCompleteEventArgs args = new SignatureCaptureCompleteEventArgs(0, bigbuf.ToArray());
									SignatureCaptureCompleteEvent(this, args);
								}
							}
							else if (bigbuftype == (byte)DataType.EMVPowerUP)
							{
								if (PowerUpICCCompleteEvent != null)
								{
									PowerUpICCCompleteEventArgs args = new PowerUpICCCompleteEventArgs(0, 0, bigbuf.ToArray());
									PowerUpICCCompleteEvent(this, args);
								}
							}
							else if (bigbuftype == (byte)DataType.EMVSendGetAPDU)
							{
								if (SetGetICCAPDUCompleteEvent != null)
								{
									SendGetICCAPDUCompleteEventArgs args = new SendGetICCAPDUCompleteEventArgs(0, bigbuf.ToArray());
									SetGetICCAPDUCompleteEvent(this, args);
								}
							}
							else
							{
								if (DataBlockRcvdEvent != null)
								{
									DataBlockCompleteEventArgs args = new DataBlockCompleteEventArgs(0, bigbuftype, bigbuf.ToArray());
									DataBlockRcvdEvent(this, args);
								}
							}
							bigbuf.Close();
						}
						else if (method == (byte)Method.Open)
						{
							bigbuftype = data[1];
							bigbufsts = data[3];			// status of open
							// A nonzero open status ends the transfer at once with an empty block,
							// and no buffer is created for it.
							if (bigbufsts == 0)
							{
								// The announced total length is little-endian 16-bit and is only
								// used as the initial stream capacity. The data is not checked
								// against it.
								bigbuflen = data[4] + (data[5] << 8);
								bigbuf = new MemoryStream(bigbuflen);
							}
							else
							{
								bigbuflen = 0;
								if (DataBlockRcvdEvent != null)
								{
									DataBlockCompleteEventArgs args = new DataBlockCompleteEventArgs(bigbufsts, bigbuftype, new byte[0]);
									DataBlockRcvdEvent(this, args);
								}
							}
						}
						else		// Data Packet
						{
							// Each packet carries its byte count in byte 3, with the payload
							// starting at byte 4. The bytes are copied right away because the read
							// thread reuses the same input buffer for the next report.
							int bytecount = data[3];

							// data buffer in this event could change - save it to our global
							bigbuf.Write(data, 4, bytecount);
						}
						break;
					}
				case 42:
					{
						byte Sub_SW2 = data[2];
                        
						// Only the two download-type results raise the update event, and any other
						// value in byte 2 is dropped.
						if (UpdateDeviceCompleteEvent != null && (Sub_SW2 == (int)UpdateDeviceMsg.USBDownload || Sub_SW2 == (int)UpdateDeviceMsg.BackDoorTransfer))
						{
							UpdateDeviceCompleteEventArgs args = new UpdateDeviceCompleteEventArgs(data[1], data[3]);
							UpdateDeviceCompleteEvent(this, args);
						}
						break;
					}

				case 38:
					break;

				case 176:
					break;
			}
		}

		/// <summary>
		/// RequestSig -  This command starts the true signature capture. 
		/// Parameters:
		/// waitTime: This parameter is read to determine the wait 
		/// time in seconds for the message to be displayed.
		/// tones: 
		/// ---------------------------
		/// bit value Meaning
		/// ---------------------------
		///  0	     One short buzz
		///  1	     Two short buzzes
		///  2	     Three short buzzes
		///  3	     Four short buzzes
		///  4	     Five short buzzes
		///  5	     Warble tone
		///  6	     Long low tone
		///  7	     Long high tone
		/// ---------------------------
		/// </summary>
		/// <param name="waitTime"></param>
		/// <param name="tones"></param>
		public void RequestSig(byte waitTime, Buzzer tones)
		{
			byte[] buf = { (byte)frep.startsig, waitTime, 0x00, (byte)tones };
			SendCommand(buf);
		}

		public void RequestSig(byte waitTime, byte options, Buzzer tones)
		{
			byte[] buf = { (byte)frep.startsig, waitTime, options, (byte)tones };
			SendCommand(buf);
		}
		public void CalibrateSigCap(byte waitTime)
		{
			byte[] buf = { (byte)frep.startsig, waitTime, 0x01, 0x00 };
			SendCommand(buf);
		}
		
		/// <param name="waitTime">In seconds</param>
		/// <param name="pinMsg"> Refer to Supported DynamicDisplay PIN messages</param>
		/// <param name="Min">Shall be 0 when all digits will be requested</param>
		/// <param name="Max">Shall be 0 when all digits will be requested</param>
		/// <param name="tones"> Refer to Appendix A – Tones</param>
		/// <param name="Options"> Refer to Appendix H – Options</param>
		public void RequestPIN(byte waitTime, PinMsg pinMsg, byte min, byte max, Buzzer tones, byte options)
		{
			// The minimum and maximum digit counts share one byte, maximum in the high nibble and
			// minimum in the low. For example, min 4 and max 12 give 0xC4. Values above 15 spill
			// into the other nibble.
			byte len = (byte)((max << 4) | min);

			byte[] buf = { (byte)frep.getpin, waitTime, (byte)pinMsg, len, (byte)tones, options };

			SendCommand(buf);
		}
		
		/// <summary>
		/// This command initiates a magnetic stripe read operation.
		/// The firmware will send a request to the KB firmware to consume  
		/// stabilize and repackage the raw magnetic stripe data and this print to the defined output 
		/// as a track data.
		/// </summary>
		/// <param name="waitTime">Parameter is read to determine the wait 
		/// time in seconds for the message to be displayed. </param>
		/// <param name="cardMsg"> Refer to Supported DynamicDisplay Card Messages for the supported 
		/// messages</param>
		/// <param name="tones">	Refer to Appendix A – Tones for the supported values.
		/// 
		/// othing that should be returned by the command: 
		/// • Command Acknowledgement Status Return
		/// Track 1 data(if not error) aliased as Track 1
		/// Track 2 data(if not error) aliased as Track 2
		/// Track 3 data(if not error) aliased as Track 3
		/// Card Status aliased as Card Status
		/// 					
		/// </param>
		public void RequestCard(byte waitTime, CardMsg cardMsg, Buzzer tones)
		{

			byte[] buf = { (byte)frep.startmsr, waitTime, (byte)cardMsg, (byte)tones };
			SendCommand(buf);        	
		}

		public void RequestManualCardData(byte waitTime, Buzzer tones)
		{
			byte[] buf = { (byte)frep.getmanual, waitTime, 0x00, (byte)tones };	// by default enable barcode scanner
			SendCommand(buf);
		}

		public void RequestManualCardData(byte waitTime, byte options, Buzzer tones)
		{
			byte[] buf = { (byte)frep.getmanual, waitTime, options, (byte)tones};
			SendCommand(buf);
		}

		/// <summary>
		/// This function uses a profile to change the defualt message.
		/// </summary>
		/// <param name="waitTime"></param>
		/// <param name="tones"></param>
		public void ConfirmAmount(byte waitTime, Buzzer tones)
		{
			byte[] buf = { (byte)frep.getsel, waitTime, 1, 6, (byte)tones };
			SendCommand(buf);
		}

		/// <summary>
		/// 
		/// This function uses a profile to change the defualt message.
		/// </summary>
		/// <param name="waitTime"></param>
		/// <param name="tones"></param>
		public void SelectCreditDebit(byte waitTime, Buzzer tones)
		{
			byte[] buf = { (byte)frep.getsel, waitTime, 0, 5, (byte)tones };
			SendCommand(buf);
		}

		/// <summary>
		/// This commands gets a user response to a message prompt.
		/// </summary>
		/// <param name="waitTime">Parameter is read to determine the wait 
		/// time in seconds for the message to be displayed. </param>
		/// <param name="selectMsg">Refer to Supported DynamicDisplay User Prompt Messages</param>
		/// <param name="mask"> This parameter holds the keys to be enabled.
		/// Refer to Key Source values in Appendix C </param>
		/// <param name="tones"> Refer to Appendix A - Tones </param>
		public void GetResponse(byte waitTime, ResponseMsg selectMsg, KeyMask mask, Buzzer tones)
		{
			byte[] buf = { (byte)frep.getsel, waitTime, (byte)selectMsg, (byte)mask, (byte)tones };
			SendCommand(buf);
		}
		/// <summary>
		/// 
		/// </summary>
		/// <param name="WaitTime">Parameter is used to determine the wait time in seconds for the message</param>
		/// <returns>True if command executed successfully</returns>
		public bool RequestPowerUpICC(byte waitTime)
		{
			// The buffer is zero-padded to 19 bytes. Byte 2 selects the action, where 1 means
			// power up slot 1.
			byte[] buf = new byte[19];
			buf[0] = (byte)frep.requestPowerUpDownicc;		// command
			buf[1] = waitTime;
			buf[2] = 0x01;				// 01 - power up slot1, 02 - power down slot1
			// This returns false on a device-reported failure instead of throwing. A failure to
			// send still throws.
			return SendCommandWithReturn(buf);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <returns></returns>
		public bool RequestPowerDownICC()
		{
			byte[] buf = new byte[19];
			buf[0] = (byte)frep.requestPowerUpDownicc;		// command
			// Byte 1 (the wait time) stays 0, and byte 2 set to 2 means power down slot 1.
			buf[2] = 0x02;				// 01 - power up slot1, 02 - power down slot1
			return SendCommandWithReturn(buf);
		}

		/// <summary>
		/// This commands sends EMV command to ICC.
		/// </summary>
		/// <param name="data">Holds the command to send.</param>
		public void SendGetICCAPDU(byte[] data)
		{
			try
			{
				// The APDU bytes must be staged first through the multi-packet transfer. The short
				// command sent afterwards then tells the device to send them to the card.
				SendMultiData((byte)frep.sendgeticcapdu, data);

				// this command can only be issued after the SendMultiPacket...
				byte[] buf = new byte[17];
				buf[0] = (byte)frep.sendgeticcapdu;		// command
				SendCommand(buf);                
			}
			catch (Exception e)
			{
				throw new IPADException(e.Message);
			}
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="waitTime"></param>
		/// <param name="message"></param>
		public void Display(byte waitTime, DisplayMsg message)
		{
			byte[] buf = new byte[20];
			buf[0] = (byte)frep.dspmsg;
			buf[1] = waitTime;
			buf[2] = (byte)message;
			SendCommand(buf);
		}

		public void CancelOperation()
		{
			byte[] buf = { (byte)frep.cancel, 0x00 };
			SendCommand(buf);
		}
		
		/// <summary>
		/// This gets the IPAD status info.
		/// </summary>
		public void GetStatus()
		{
			byte[] buf = { (byte)frep.getsts, 0x00 };
			SendCommand(buf);
		}

		/// <summary>
		/// 
		/// </summary>
		public void EndSession()
		{
			byte[] buf = { (byte)frep.endsession, 0x00 };
			SendCommand(buf);
		}

		/// <summary>
		/// This command is used to set the message or logo to be displayed as a 
		/// welcome screen after power up. Once power is disconnected and reconnected 
		/// the IPAD will display the welcome screen.
		/// </summary>
		/// <param name="idlemsg"></param>
		public void EndSession(byte idlemsg)
		{
			byte[] buf = { (byte)frep.endsession, idlemsg };
			SendCommand(buf);
		}

		/// <summary>
		/// 
		/// The firmware will send a request to the KB firmware to format and print the information to the LCD.
		/// This function sends the AccountNumber information to the EMV Application.
		/// </summary>
		/// <param name="AcctNum"></param>
		public void SendPAN(string AcctNum)
		{
			if (AcctNum == null)
				throw new System.ArgumentNullException();
			if (AcctNum.Length == 0)
				throw new System.ArgumentException("No value is specified","AcctNum");

			byte[] buf = new byte[25];
			ASCIIEncoding encoding = new ASCIIEncoding();
			buf[0] = (byte)frep.sendtrandata;
			buf[1] = 1;			// 1 = PAN value
			buf[2]=(byte)AcctNum.Length;

			// The PAN length goes in byte 2 and the ASCII digits start at byte 3, so more than 22
			// characters overflow the 25-byte buffer and GetBytes throws.
			encoding.GetBytes(AcctNum, 0, AcctNum.Length, buf, 3);

			SendCommand(buf);
		}

		/// <summary>
		/// 
		/// This function sends the transaction amount and its type to the device.
		/// </summary>
		/// <param name="amount"></param>
		/// <param name="amountType"></param>
		public void SendAmount(AmountType amountType, string amount)
		{
			if (amount == null)
				throw new System.ArgumentNullException();
			if (amount.Length == 0)
				throw new System.ArgumentException(string.Format("amount: No value is specified"),"amount");
			// The limit of 11 keeps the text within the 25-byte buffer, since the amount starts at
			// byte 4. The length in byte 2 counts only the amount digits, not the type byte in
			// byte 3.
			if (amount.Length > 11)
				throw new System.ArgumentException(string.Format("amount: The value length cannot be greater than 11 characters"),"amount");
	
			byte[] buf = new byte[25];
			ASCIIEncoding encoding = new ASCIIEncoding();
			buf[0] = (byte)frep.sendtrandata;
			buf[1] = 0;			//0 = TransAmount
			
			
			buf[2] = (byte)amount.Length;

			// The Credit and Debit amount types are sent as fixed codes 0x67 and 0x68, and every
			// other type is sent as its own enum value.
			if (amountType == AmountType.Credit)
				buf[3] = 0x67;
			else if (amountType == AmountType.Debit)
				buf[3] = 0x68;
			else
				buf[3] = (byte)amountType;

			encoding.GetBytes(amount, 0, amount.Length, buf, 4);
			SendCommand(buf);
		}

		/// <summary>
		/// sendMultiPacket - This command does send a block of data to IPAD in 60 byte
		/// multi-pack. This command should be only used for data frame
		/// exceeding 60 bytes. The data in the multi-pack command is assumed
		/// ASCII.
		/// </summary>
		/// <param name="cmd"></param>
		/// <param name="block"></param>
		public void SendMultiData(byte cmd, byte[] block)
		{
			byte[] buf = new byte[64];

			buf[0] = (byte)frep.multipkt;
			buf[1] = cmd;
			buf[2] = 0;		// initial packet #0

			// The header packet has packet number 0 and carries the total length as a 32-bit
			// little-endian value in bytes 3 to 6.
			buf[3] = (byte)(block.Length & 0xFF);
			buf[4] = (byte)(block.Length >> 8 & 0xFF);
			buf[5] = (byte)((block.Length >> 16) & 0xFF);
			buf[6] = (byte)((block.Length >> 24) & 0xFF);

			// Byte 7 is set once the data needs more than 255 full 60-byte packets, because the
			// packet number then wraps from 255 back to 1.
			if (block.Length / 60 > 255)
				buf[7]=1;
			
			SendCommand(buf);		// header packet with the total length

			using (MemoryStream ms = new MemoryStream(block))
			{
				int j = 1;
				int count;

				do
				{
					// Data packets are numbered 1 to 255 and then start again at 1, since 0 is
					// reserved for the header.
					if (j > 255)
						j = 1;
					buf[2] = (byte)j++;
					// Each packet holds up to 60 bytes starting at byte 4. Bytes left over from an
					// earlier, longer packet are not cleared, but byte 3 gives the real count.
					count = ms.Read(buf, 4, 60);
					buf[3] = (byte)count;
					// The loop stops after the first short packet. If the length is an exact
					// multiple of 60, one more read returns 0 and nothing further is sent. For
					// example, 120 bytes go out as packets 1 and 2.
					if (count > 0)
						SendCommand(buf);
				}
				while (count == 60);		// if we haven't sent last packet yet...
			}
		}

		/// <summary>
		/// This function uses a profile to draw a bitmaps to the 12 slots on the IPAD. 
		/// A slot number and a flag indicate whether to clear (de-select) the 
		/// slot that received the bitmap, clear (reset) all slots that received 
		/// the bitmap upon receipt of the bitmap, or not clear all slots that received the bitmap.
		/// 
		/// The way I understand it, if you don't set any flags, its useless to send the 
		/// bitmap because the client can't do anything with it other than send it back in 
		/// response to a IPAD_getinfo cmd.
		/// </summary>
		/// <param name="slot"> passes the slot number that will receive the bitmap.</param>
		/// <param name="flag">0, IPAD_BITMAP_SEND_ONLY, clear slot number buffer to 0 
		/// for all selections & send bitmap to selected location
		/// 
		/// 1, IPAD_BITMAP_RESET_BUTTONS, reset all buttons on all slots to invalid
		/// during next draw command (don’t paint ’em & don’t include
		/// them in the input mask)
		/// 
		/// 2, IPAD_BITMAP_REFILL_BUTTONS, Reset all of the selected (drawn) buttons on all
		/// slots during the next draw (don’t paint ’em & don’t
		/// include them in the input mask but let me still use ’em).
		/// 
		/// 3, All buttons on all slots will be deselected during 
		/// the next screen draw.
		/// 
		/// </param>
		/// <param name="data">Pointer to the data holding the bitmap</param>
		public void SendBitmap(int slot, byte flag, byte[] data)
		{
			// The bitmap data is uploaded only when the flag is nonzero. With flag 0, only the
			// slot command is sent.
			if (flag > 0)
				SendMultiData((byte)frep.sendbitmap, data);

			byte[] buf = new byte[3];
			buf[0] = (byte)frep.sendbitmap;
			// Slots are numbered from 1 by the caller but sent numbered from 0, so slot 1 goes out
			// as 0.
			buf[1] = (byte)(slot - 1);
			buf[2] = flag;

			SendCommand(buf);
		}

		/// <summary>
		/// This command will start data collection from IPAD and
		/// wait up to waitTime seconds for the data to arrive. The data may
		/// consist of multiple data fields but the exact makeup is user
		/// defineable to the end users.
		/// </summary>
		/// <param name="waitTime">Parameter is read to determine the wait 
		/// time in seconds for the message to be displayed. </param>
		/// <param name="msg"> Refer to Supported DynamicDisplay User Prompt Messages</param>
		/// <param name="tones"> Refer to Appendix A – Tones </param>
		public void RequestDataEntry(byte waitTime, byte msg, Buzzer tones)
		{
			byte[] buf = { 0x14, waitTime, msg, (byte)tones };
			SendCommand(buf);
		}


		/// <summary>
		/// This method can be used to send any other commands that are currently
		/// not supported by this class.
		/// 
		/// Refer to: IPAD User Guide, for other command details
		/// </summary>
		/// <param name="data">Data to be sent to the device</param>
		public void SendSpecialCmd(byte[] data)
		{
			SendCommand(data);
		}

		public byte[] GetUserConfig()
		{
			byte[] buf = new byte[9];
			buf[0] = (byte)frep.setconfig;
			GetFeature(ref buf);
			return buf;
		}

		#region HIDDevice Impl
		protected void SendCommand(byte[] data)
		{
			try
			{
				SendFeature(data);
			}
			catch (Exception e)
			{
				throw new IPADException(e.Message);
			}
			// The response buffer is one byte longer than the feature report length. Byte 0 is
			// report ID 1, byte 1 holds the status, and byte 2 holds the command byte the device
			// echoes back.
			byte[] response = new byte[FeatureReportLength + 1];
			response[0] = 1;	// report id
			GetFeature(ref response);
			// sometimes it doesn't wait for device
			if (response[1] != (byte)Status.OK || response[2] != data[0])
			{
				throw new IPADException(string.Format("IPAD Command {0} failed with device error = 0x{1:X2}", response[2], response[1]));
			}
		}

		protected bool SendCommandWithReturn(byte[] data)
		{
			try
			{
				SendFeature(data);
			}
			catch (Exception e)
			{
				throw new IPADException(e.Message);
			}
			byte[] response = new byte[FeatureReportLength + 1];
			response[0] = 1;	// report id
			GetFeature(ref response);
			// sometimes it doesn't wait for device
			if (response[1] != (byte)Status.OK || response[2] != data[0])
				return false;
			return true;
		}
		#endregion

		protected override void Dispose(bool bDisposing)
		{
			base.Dispose (bDisposing);
		}
		public class MsgData
		{
			byte mX;
			byte mY;
			byte p;
			byte mMsgType = 37;
			string mMsg = string.Empty;

			public byte X
			{
				get {return mX;}
				set {mX = value;}
			}
			
			public byte Y
			{
				get {return mY;}
				set {mY = value;}
			}

			public byte MsgType
			{
				get {return mMsgType;}
				set {mMsgType = value;}
			}

			public string Msg
			{
				get {return mMsg;}
				set {mMsg = value;}
			}

			public MemoryStream addUserString(MemoryStream ms)
			{
				// The length byte counts the five header bytes as well as the text. For example,
				// "HI" gives 7. Text longer than 250 characters overflows this byte.
				ms.WriteByte((byte)(mMsg.Length + 5));
				ms.WriteByte(mX);
				ms.WriteByte(mY);
				ms.WriteByte(mMsgType);
				ms.WriteByte(p);

				ASCIIEncoding encoding = new ASCIIEncoding();
				ms.Write(encoding.GetBytes(mMsg), 0, mMsg.Length);
				return ms;
			}
		}
		
		#region IPAD-SPECIFIC ENUMS
		// Status codes returned by the IPAD
		public enum Status : byte
		{
			OK = 0x00,
			UserCancel = 0x01,
			Timeout = 0x02,
			HostCancel = 0x03,
			VerifyFail = 0x04,
			KBSecurity = 0x05,
			Err_Security = 0x80,
			Err_NotIdle = 0x81,
			Err_NotValidParam = 0x82,
		};

		// All the commands that the IPAD host can ask the IPAD to do
		protected internal enum frep : byte
		{
			msgack = 0x01,
			endsession = 0x02,
			startmsr = 0x03,			// requestCardRead
			getpin = 0x04,			// requestPIN
			cancel = 0x05,
			getsel = 0x06,
			dspmsg = 0x07,
			getsts = 0x08,
			setconfig = 0x09,
			getmsrdata = 0x0a,
			challenge = 0x0b,
			sendbitmap = 0x0c,		// 	SendBitmap()
			sendtrandata = 0x0d,
			getkeyinfo = 0x0e,
			login = 0x0f,
			multipkt = 0x10,
			getmanual = 0x11,		// requestManualCardData
			startsig = 0x12,			// RequestSig(), CalibrateSigCap()
			getsigdata = 0x13,
			getEMVdata = 0xa3,
			requestPowerUpDownicc = 0xa6,
			sendgeticcapdu = 0xa7,
		};

		// The values below are the device codes as assumed here: the device's manual is not at
		// hand. Where IPAD sends a number itself, the member uses that number.

		// Tones, numbered as in the table of RequestSig's comment
		public enum Buzzer : byte
		{
			OneShortBuzz = 0,
			TwoShortBuzzes = 1,
			ThreeShortBuzzes = 2,
			FourShortBuzzes = 3,
			FiveShortBuzzes = 4,
			Warble = 5,
			LongLowTone = 6,
			LongHighTone = 7,
		};

		// Messages shown while the PIN is entered
		public enum PinMsg : byte
		{
			EnterPIN = 0x00,
			EnterPINAmount = 0x01,
			ReenterPIN = 0x02,
		};

		// Messages shown while a card is swiped
		public enum CardMsg : byte
		{
			SwipeCard = 0x00,
			SwipeCardAgain = 0x01,
		};

		// Prompts that GetResponse shows; SelectCreditDebit sends 0, ConfirmAmount sends 1
		public enum ResponseMsg : byte
		{
			CreditDebit = 0x00,
			AmountOK = 0x01,
		};

		// Keys enabled for a prompt; SelectCreditDebit enables Left and Right (5), ConfirmAmount
		// Middle and Right (6). The key pressed comes back as its value here.
		[Flags]
		public enum KeyMask : byte
		{
			Left = 0x01,
			Middle = 0x02,
			Right = 0x04,
			Enter = 0x08,
		};

		// Messages that Display shows
		public enum DisplayMsg : byte
		{
			Approved = 0x00,
			Declined = 0x01,
			ThankYou = 0x02,
		};

		// Amount types; SendAmount sends Credit and Debit as 0x67 and 0x68, the others as is
		public enum AmountType : byte
		{
			Purchase = 0x00,
			Credit = 0x01,
			Debit = 0x02,
			Cashback = 0x09,
		};

		// Method types of report 34 for chip data, and the types of data blocks (report 41)
		public enum DataType : byte
		{
			SignatureCapture = 0x01,
			EMVPowerUP = 0x02,
			EMVSendGetAPDU = 0x03,
			GetEMVData_AutoActivated = 0x10,
			GetEMVData_CardActivated = 0x11,
		};

		// Steps of a data block (report 41, byte 2); any other value is a data packet
		public enum Method : byte
		{
			Open = 0x01,
			Close = 0x02,
		};

		// Kinds of transfer in report 42, byte 2
		public enum UpdateDeviceMsg : byte
		{
			USBDownload = 0x01,
			BackDoorTransfer = 0x02,
		};
		#endregion
	}
}
