/*
 * Declares the IDispatch interface that COM clients implement to receive IPAD's events. Each
 * method has the name and delegate signature of one event, which COMSourceInterfaceHasEveryEvent
 * checks by reflection.
 */
using System;
using System.Runtime.InteropServices;

namespace IPADLib
{
	/// <summary>
	/// The COM source interface of IPAD: one method for each of its events, with the same name
	/// and signature.
	/// </summary>
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface IPADEvents
	{
		/// <summary>
		/// COM clients call these members by DispId, so changing a number breaks clients built
		/// against the old one.
		/// </summary>
		[DispId(1)]
		void PINRequestCompleteEvent(object sender, PINRequestCompleteEventArgs e);
		[DispId(2)]
		void CardRequestCompleteEvent(object sender, CardRequestCompleteEventArgs e);
		[DispId(3)]
		void GetKeyCompleteEvent(object sender, GetKeyCompleteEventArgs e);
		[DispId(4)]
		void DisplayCompleteEvent(object sender, DisplayCompleteEventArgs e);
		[DispId(5)]
		void StateChangedEvent(object sender, DeviceStateChangeEventArgs e);
		[DispId(6)]
		void DataBlockRcvdEvent(object sender, DataBlockCompleteEventArgs e);
		[DispId(7)]
		void SignatureCaptureCompleteEvent(object sender, SignatureCaptureCompleteEventArgs e);
		[DispId(8)]
		void UpdateDeviceCompleteEvent(object sender, UpdateDeviceCompleteEventArgs e);
		[DispId(9)]
		void DataRequestCompleteEvent(object sender, DataRequestCompleteEventArgs e);
		[DispId(10)]
		void PowerUpICCCompleteEvent(object sender, PowerUpICCCompleteEventArgs e);
		[DispId(11)]
		void SetGetICCAPDUCompleteEvent(object sender, SendGetICCAPDUCompleteEventArgs e);
	}
}
