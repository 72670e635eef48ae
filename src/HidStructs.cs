/*
 * Declares managed copies of three Windows HID structures for P/Invoke to fill: HIDD_ATTRIBUTES,
 * HIDP_CAPS and HIDP_VALUE_CAPS. Sequential layout and the fixed-size reserved arrays keep every
 * field at its native offset. Adding, removing or reordering a field would shift all the fields
 * after it.
 */
using System;
using System.Runtime.InteropServices;

namespace IPADLib
{
	/// <summary>
	/// Windows' HIDD_ATTRIBUTES.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct HidAttributes
	{
		public uint Size;
		public ushort VendorID;
		public ushort ProductID;
		public ushort VersionNumber;
	}

	/// <summary>
	/// Windows' HIDP_CAPS. The report lengths include the report ID byte.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct HidCaps
	{
		public ushort Usage;
		public ushort UsagePage;
		/// <summary>
		/// This length includes the report ID byte, so a length of 64 leaves 63 bytes of report
		/// data.
		/// </summary>
		public ushort InputReportByteLength;
		public ushort OutputReportByteLength;
		public ushort FeatureReportByteLength;
		/// <summary>
		/// SizeConst must stay 17, or the count fields after it are read from the wrong offsets.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
		public ushort[] Reserved;
		public ushort NumberLinkCollectionNodes;
		public ushort NumberInputButtonCaps;
		public ushort NumberInputValueCaps;
		public ushort NumberInputDataIndices;
		public ushort NumberOutputButtonCaps;
		public ushort NumberOutputValueCaps;
		public ushort NumberOutputDataIndices;
		public ushort NumberFeatureButtonCaps;
		public ushort NumberFeatureValueCaps;
		public ushort NumberFeatureDataIndices;
	}

	/// <summary>
	/// Windows' HIDP_VALUE_CAPS. The last eight fields are the Range side of its union, which
	/// has the same size as the NotRange side.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct HidP_Value_Caps
	{
		public ushort UsagePage;
		public byte ReportID;
		public byte IsAlias;
		public ushort BitField;
		public ushort LinkCollection;
		public ushort LinkUsage;
		public ushort LinkUsagePage;
		public byte IsRange;
		public byte IsStringRange;
		public byte IsDesignatorRange;
		public byte IsAbsolute;
		public byte HasNull;
		public byte Reserved;
		public ushort BitSize;
		public ushort ReportCount;
		/// <summary>
		/// Five reserved ushorts; any other count moves UnitsExp and every field after it.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
		public ushort[] Reserved2;
		public uint UnitsExp;
		public uint Units;
		public int LogicalMin;
		public int LogicalMax;
		public int PhysicalMin;
		public int PhysicalMax;
		public ushort UsageMin;
		public ushort UsageMax;
		public ushort StringMin;
		public ushort StringMax;
		public ushort DesignatorMin;
		public ushort DesignatorMax;
		public ushort DataIndexMin;
		public ushort DataIndexMax;
	}
}
