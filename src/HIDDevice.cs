using System;
using System.IO;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace IPADLib
{
	/// <summary>
	/// Base Class for HID Devices
	/// </summary>
	public abstract class HIDDevice : NativeWin32
	{
		#region DATA
		private string m_usbMfg = "";
		private string m_usbProduct = "";
		private string m_usbSerial = "";
		private string m_usbPath = "";
		private string m_firmware = "";
		private string m_caps = "";
		private string m_fwbuild = "";
		
		FileStream m_oFile;
		IntPtr m_hHandle;
		int m_HidVersion;
		HidP_Value_Caps[] vcf;
		
		IAsyncResult asyncResult;
		HidCaps oCaps;
		HidAttributes oAttr;
		Thread ReadThread;
		ManualResetEvent ThreadTerminating;
		ManualResetEvent ThreadStarted;
		#endregion

		#region Constructor/Dispose
		/// <summary>
		/// Disposes this object and releases the resources used by it.
		/// </summary>
		public void Dispose()
		{
			// Runs the disposing path, then suppresses finalization so cleanup is not attempted a
			// second time by the finalizer.
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Disposes of the resources (other than memory), used by the HIDDevice
		/// </summary>
		/// <param name="bDisposing">Indicates if managed resources should be disposed of</param>
		protected virtual void Dispose(bool bDisposing)
		{
			// Any exception thrown while tearing down the read thread or the handle is written to
			// the console and swallowed, so Dispose never throws to the caller.
			Console.WriteLine("Disposing");
			try
			{
				if (bDisposing)
				{
					// The stream only exists once the read thread has started. Without that thread
					// there is nothing to signal or abort, and only the raw handle is closed
					// below.
					if(m_oFile != null)
					{
						//stop the thread from waiting for the data
						ThreadTerminating.Set();
						// The terminate event is set before the abort so that a thread blocked in
						// WaitAny can leave its loop on its own. The abort covers the case where
						// it is busy elsewhere, for example inside a report handler. The read
						// thread itself, disposing on a removed device, is not aborted, so that it
						// goes on to close the handle.
						if (Thread.CurrentThread != ReadThread)
							ReadThread.Abort();
						m_oFile.Close();
						m_oFile = null;
					}

					// This runs even when no stream was created, so a handle opened by CreateFile
					// is still released.
					Disconnect();
				}
			}
			catch (Exception e)
			{
				Console.WriteLine(e.ToString());
			}
		}

		/// <summary>
		/// Disconnects from the Device.
		/// </summary>
		protected void Disconnect()
		{
			// A zero handle means nothing is open. Connect resets the handle to zero when
			// CreateFile fails, so this check also covers a failed connect.
			if (m_hHandle != IntPtr.Zero) //if anything was open
			{
				// The handle is cleared only when CloseHandle reports success. After a failed
				// close the value stays set, and a later Disconnect would try again.
				if (CloseHandle(m_hHandle) == 1)
				{
					m_hHandle = IntPtr.Zero; //Indicate that everything closed
				}
			}
		}
		#endregion

		/// <summary>
		/// This is the BeginRead completion callback. It deliberately does nothing, because the
		/// read thread waits on the async handle and calls EndRead itself.
		/// </summary>
		private void AsyncCallback(IAsyncResult ar)
		{
			// The read operation is completed.
			//No call to EndRead is really needed since nobody is going to check the value of lLength
			//and who really care if it worked or not, the thread really cares...
	
		}

		#region Reading
		/// <summary>
		/// This loop runs on a background thread. It issues one overlapped read per input report
		/// and waits until either that read completes or ThreadTerminating is signalled. Each
		/// completed report is passed to HandleAsyncInputReport on this thread, so event handlers
		/// also run off the UI thread.
		/// </summary>
		private void ReadThreadMethod()
		{
			try
			{
				byte[] inputBuffer = new byte[oCaps.InputReportByteLength];
				// The SafeFileHandle is created with ownsHandle false, so closing the stream
				// leaves the raw handle open. Disconnect remains responsible for closing it.
				m_oFile = new FileStream(new SafeFileHandle (m_hHandle,false),FileAccess.ReadWrite, oCaps.InputReportByteLength, true);
				ThreadStarted.Set();

				using (m_oFile)
				{
					while (true == true) //yeah, it is on purpose
					{
						if (m_oFile != null)
						{
							// The buffer size is the device's InputReportByteLength, so each read
							// returns exactly one whole report, including the report ID byte.
							asyncResult = m_oFile.BeginRead(inputBuffer,0,oCaps.InputReportByteLength,new AsyncCallback(AsyncCallback), true);
						}

						if (asyncResult != null)
						{
							WaitHandle[] waitHandles = new WaitHandle[2];
							waitHandles[0] = asyncResult.AsyncWaitHandle;
							waitHandles[1] = ThreadTerminating;
							// If index 1 (the terminate event) wins, the loop exits without
							// calling EndRead on the pending read.
							if (waitHandles!= null)
								if (1 == WaitHandle.WaitAny(waitHandles))
									break;
							if (m_oFile != null)
								m_oFile.EndRead(asyncResult);
						}

						//Still here
						HandleAsyncInputReport(inputBuffer);
					}
				}
			}
			catch (ThreadAbortException e)
			{
				Console.WriteLine("Thread - caught ThreadAbortException - resetting.");
				Console.WriteLine("Exception message: {0}", e.Message);
				// ResetAbort cancels the abort requested by Dispose, so the thread reaches the
				// trailing lines and ends normally instead of re-raising the exception.
				Thread.ResetAbort();
			}
			catch(IOException)
			{
				// An IOException from the read is treated as the device being unplugged.
				// Subclasses are notified first, and then this object disposes itself from inside
				// the read thread.
				HandleDeviceRemoved();
				Dispose();
			}
			Console.WriteLine("Thread - still alive and working.");
			Thread.Sleep(1000);
			Console.WriteLine("Thread - finished working.");
		}
		#endregion

		#region Connection / Creation Method
		/// <summary>
		/// Connects to a device on a specific HID Path.
		/// </summary>
		/// <param name="strPath"></param>
		protected void Connect(string strPath)
		{
			// The same 128-character builder is reused for every string query below. A query that
			// fails leaves its field at the empty default.
			StringBuilder result = new StringBuilder(128);
			// open the device - overlapped I/O so multithreading works
			m_hHandle = CreateFile(strPath,
				0xC0000000, // GENERIC_READ | GENERIC_WRITE
				0,
				IntPtr.Zero,
				(uint)FileMode.Open,
				0x40000000, // FILE_FLAG_OVERLAPPED
				IntPtr.Zero);

			// Opening the handle for overlapped I/O is required, because the read thread uses
			// BeginRead and WaitAny on it.
			if (m_hHandle != InvalidHandleValue) //if it opened
			{
				if(HidD_GetManufacturerString(m_hHandle, result, result.Capacity+1))
					m_usbMfg = result.ToString();
				if(HidD_GetProductString(m_hHandle, result,result.Capacity+1))
					m_usbProduct = result.ToString();
				if(HidD_GetSerialNumberString(m_hHandle, result,result.Capacity+1))
					m_usbSerial = result.ToString();
				// String indices 4, 5 and 6 are fetched through HidD_GetIndexedString and stored
				// as firmware version, firmware build and capabilities.
				if(HidD_GetIndexedString(m_hHandle, 4, result, result.Capacity+1))
					m_firmware = result.ToString();
				if(HidD_GetIndexedString(m_hHandle, 5, result, result.Capacity+1))
					m_fwbuild = result.ToString();
				if(HidD_GetIndexedString(m_hHandle, 6, result, result.Capacity+1))
					m_caps = result.ToString();

				//Get HID Version
				if (HidD_GetAttributes(m_hHandle, out oAttr))
				{
					m_HidVersion = oAttr.VersionNumber;
				}

				//yay, it opened -- you can get more data here...
				//parse preparsed data
				IntPtr pp = new IntPtr();

				// The preparsed data is always freed in the finally block, whether the capability
				// queries succeed or throw.
				if(HidD_GetPreparsedData(m_hHandle, out pp))
				{
					try
					{
						//get a whole bunch of stuff from the preparsed data
						HidP_GetCaps(pp, out oCaps);
				
						//make room for value caps
						vcf = new HidP_Value_Caps[oCaps.NumberFeatureValueCaps];
						// The value 2 selects the feature report type. The array is sized from the
						// count that HidP_GetCaps has just reported.
						ushort uslen = oCaps.NumberFeatureValueCaps;
						HidP_GetValueCaps(2, vcf, ref uslen, pp);

						//set up the asynchronous read thread
						ThreadTerminating = new ManualResetEvent(false);
						ThreadStarted = new ManualResetEvent(false);
						// The read thread is started only after oCaps is filled, because its
						// buffer size comes from InputReportByteLength.
						ReadThread = new Thread(new ThreadStart(this.ReadThreadMethod));
						// As a background thread, it does not keep the process alive after the
						// application exits.
						ReadThread.IsBackground = true;
						ReadThread.Start();
						// Connect returns once the read thread has its stream, so a Dispose that follows
						// at once finds the thread to stop.
						ThreadStarted.WaitOne();

						// DevicePath is set only after setup has fully succeeded, so an empty
						// DevicePath means the connection never completed.
						m_usbPath = strPath;
					}
					catch(Exception )
					{
						// Whatever exception occurred here is replaced by a generic message plus
						// the last Win32 error, and the original exception is not kept.
						throw IPADException.GenerateWithWinError("Failed to get the detailed data from the hid.");
					}
					finally
					{
						HidD_FreePreparsedData(ref pp);
					}
				}
				else
				{
					throw IPADException.GenerateWithWinError("GetPreparsedData failed");
				}
			}
			else
			{
				// CreateFile returns the invalid handle value on failure. Storing zero instead
				// keeps Disconnect from trying to close it.
				m_hHandle = IntPtr.Zero;
				throw IPADException.GenerateWithWinError("Failed to create device file");
			}
		}

		/// <summary>
		/// Gets a feature report from the device
		/// </summary>
		/// <param name="buffer">Buffer receiving the report</param>
		public void GetFeature(ref byte[] buffer)
		{
			try
			{
				// The caller must set byte 0 of the buffer to the report ID. The device's reply
				// overwrites the rest of the buffer in place.
				if (HidD_GetFeature(m_hHandle, buffer, buffer.Length)==false)
				{
					throw IPADException.GenerateWithWinError("GetFeature failed");
				}
			}
			catch(IOException e)
			{
				throw new IPADException(e.Message);
			}
		}

		/// <summary>
		/// Sends a Data Report to the device (feature report)
		/// </summary>
		/// <param name="oOutRep">Report to send</param>
		protected void SendFeature(byte[] oOutRep)
		{
			try
			{
				// Byte 0 of the report is sent as the report ID or command byte, exactly as given.
				if (HidD_SetFeature(m_hHandle, oOutRep, oOutRep.Length)==false)
				{
					throw IPADException.GenerateWithWinError("SetFeature failed");
				}
			}
			catch(IOException e)
			{
				throw new IPADException(e.Message);
			}
		}
		#endregion
		
		#region Handling Various Device-Specific Interaction Methods
		#region Handlers for Sub-Classes to Implement
		/// <summary>
		/// Handles Reports arriving asynchronously from the device.
		/// </summary>
		/// <param name="oInRep">Input Report From the device.</param>
		virtual protected void HandleAsyncInputReport(byte[] oInRep)
		{

		}
		/// <summary>
		/// Handles a device becoming removed from the system.
		/// </summary>
		virtual protected void HandleDeviceRemoved()
		{
			//Take Note of when the device goes away.
		}

		#endregion

		#endregion

		#region Accessor Methods
		/// <summary>
		/// Returns the length of output report 
		/// (including the byte for report ID) 
		/// </summary>
		public int OutputReportLength
		{
			get{return oCaps.OutputReportByteLength;}
		}
		/// <summary>
		/// Returns the length of input report 
		/// (including the byte for report ID) 
		/// </summary>
		public int InputReportLength
		{
			get{return oCaps.InputReportByteLength;}
		}
		/// <summary>
		/// Returns the length of feature report 
		/// (including the byte for report ID) 
		/// </summary>
		public int FeatureReportLength
		{
			get{return oCaps.FeatureReportByteLength;}
		}
		/// <summary>
		/// Hid Version, as in HidMax, SDK
		/// </summary>
		public int Version
		{get {return oAttr.VersionNumber;}}

		#region Device Information
		/// <summary>
		/// USB/HID Product String
		/// </summary>
		public string Product
		{get {return m_usbProduct;}}

		/// <summary>
		/// USB/HID Manufacture Data
		/// </summary>
		public string Mfg
		{get {return m_usbMfg;}}

		/// <summary>
		/// USB/HID Device serial number
		/// </summary>
		public string Serial
		{get {return m_usbSerial;}}

		/// <summary>
		/// USB/HID Device path
		/// </summary>
		public string DevicePath
		{get {return m_usbPath;}}

		/// <summary>
		/// HID Device Firmware Version
		/// </summary>
		public string FWVersion
		{get {return m_firmware;}}

		/// <summary>
		/// HID Device Firmware Build Number
		/// </summary>
		public string FWBuild
		{get {return m_fwbuild;}}

		/// <summary>
		/// HID Device Capabilities
		/// </summary>
		public string Capabilities
		{get {return m_caps;}}

		#endregion
		#endregion
	}
}
