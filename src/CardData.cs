using System;
using System.Text;

namespace IPADLib
{
	/// <summary>
	/// The data of one card read or manual entry. Report 34 gives the status bytes and the
	/// method type; the tracks then come in one or more reports 35, laid out as:
	/// byte 1 cancel reason, byte 2 track number (1 to 3), byte 3 set to 1 on the card's last
	/// report, byte 4 the count n of track bytes, bytes 5 to 5+n the track data in ASCII. A track
	/// longer than one report goes on in the next report with the same track number.
	/// </summary>
	public class CardData
	{
		private byte m_sw1;
		private byte m_sw2;
		private byte m_methodType;
		private StringBuilder[] m_tracks = { new StringBuilder(), new StringBuilder(), new StringBuilder() };

		public CardData(byte sw1, byte sw2, byte methodType)
		{
			m_sw1 = sw1;
			m_sw2 = sw2;
			m_methodType = methodType;
		}

		/// <summary>
		/// Adds the track data of one report 35.
		/// </summary>
		/// <param name="report">Input report 35</param>
		/// <returns>True once the card is complete</returns>
		public bool ParseData(byte[] report)
		{
			m_tracks[report[2] - 1].Append(Encoding.ASCII.GetString(report, 5, report[4]));
			return report[3] != 0;
		}

		public byte SW1
		{get {return m_sw1;}}

		public byte SW2
		{get {return m_sw2;}}

		public byte MethodType
		{get {return m_methodType;}}

		public string Track1
		{get {return m_tracks[0].ToString();}}

		public string Track2
		{get {return m_tracks[1].ToString();}}

		public string Track3
		{get {return m_tracks[2].ToString();}}
	}
}
