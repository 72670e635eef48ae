using System;
using System.Collections.Concurrent;
using System.IO;
using IPADLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IPADLib.Tests
{
	/// <summary>
	/// An IPAD connected to the stand-in, with a device file of the customer's lines. It keeps
	/// every event raised and what the device printed.
	/// </summary>
	class Pad : IDisposable
	{
		public readonly IPAD IPAD = new IPAD();
		private BlockingCollection<EventArgs> m_events = new BlockingCollection<EventArgs>();
		private string m_path = Path.GetTempFileName();
		private TextWriter m_console = Console.Out;
		private StringWriter m_log = new StringWriter();

		public Pad(params string[] customer)
		{
			File.WriteAllLines(m_path, customer);
			Console.SetOut(m_log);
			IPAD.PINRequestCompleteEvent += (s, e) => m_events.Add(e);
			IPAD.CardRequestCompleteEvent += (s, e) => m_events.Add(e);
			IPAD.GetKeyCompleteEvent += (s, e) => m_events.Add(e);
			IPAD.DisplayCompleteEvent += (s, e) => m_events.Add(e);
			IPAD.StateChangedEvent += (s, e) => m_events.Add(e);
			IPAD.DataBlockRcvdEvent += (s, e) => m_events.Add(e);
			IPAD.SignatureCaptureCompleteEvent += (s, e) => m_events.Add(e);
			IPAD.UpdateDeviceCompleteEvent += (s, e) => m_events.Add(e);
			IPAD.DataRequestCompleteEvent += (s, e) => m_events.Add(e);
			IPAD.PowerUpICCCompleteEvent += (s, e) => m_events.Add(e);
			IPAD.SetGetICCAPDUCompleteEvent += (s, e) => m_events.Add(e);
			IPAD.Connect(m_path);
		}

		/// <summary>
		/// The next event raised, which must be of type T.
		/// </summary>
		public T Next<T>() where T : EventArgs
		{
			EventArgs e;
			Assert.True(m_events.TryTake(out e, 5000), "no event within 5 s");
			return Assert.IsType<T>(e);
		}

		/// <summary>
		/// What the device printed: a line for each command and each block it reassembled.
		/// </summary>
		public string Log
		{get {return m_log.ToString();}}

		public void Dispose()
		{
			IPAD.Close();
			Console.SetOut(m_console);
			File.Delete(m_path);
		}
	}
}
