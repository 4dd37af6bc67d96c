using System;

namespace Lorvinor.Ets4Addins.ProjectDataExchange.XmlData
{
	/// <summary>
	/// Packs area (4 bits), line (4 bits) and device (8 bits) into 16 bits.
	/// </summary>
	public readonly struct IndividualAddress : IEquatable<IndividualAddress>
	{
		public IndividualAddress(ushort fullAddress)
		{
			this.FullAddress = fullAddress;
		}

		public IndividualAddress(byte areaAddress, byte lineAddress, byte devAddress)
		{
			// Area and line are not masked, so values above 15 overflow into the neighbouring
			// fields. Example: 1.2.3 gives 0x1203.
			this.FullAddress = (ushort)((areaAddress << 12) | (lineAddress << 8) | devAddress);
		}

		/// <summary>
		/// Gets the full address.
		/// </summary>
		public ushort FullAddress { get; }

		/// <summary>
		/// Gets or sets the area address (only available within a <see cref="ProjectData"/>).
		/// </summary>
		public byte AreaAddress => (byte)(this.FullAddress >> 12);

		/// <summary>
		/// Gets or sets the line address (only available within a <see cref="ProjectData"/>).
		/// </summary>
		public byte LineAddress => (byte)((this.FullAddress >> 8) & 0x0F);

		/// <summary>
		/// Gets or sets the device address.
		/// </summary>
		public byte DeviceAddress => (byte)(this.FullAddress & 0xFF);


		public bool Equals(IndividualAddress other) => other.FullAddress == this.FullAddress;

		public static bool operator ==(IndividualAddress addr1, IndividualAddress addr2) => addr1.FullAddress == addr2.FullAddress;

		public static bool operator !=(IndividualAddress addr1, IndividualAddress addr2) => addr1.FullAddress != addr2.FullAddress;

		/// <summary>
		/// Example: 0x1203 is shown as "01.02.003".
		/// </summary>
		public override string ToString() => $"{this.AreaAddress:D2}.{this.LineAddress:D2}.{this.DeviceAddress:D3}";

		public override bool Equals(object obj) => obj is IndividualAddress address && address.FullAddress == this.FullAddress;

		/// <summary>
		/// FullAddress is unique, so it serves directly as the hash code.
		/// </summary>
		public override int GetHashCode() => this.FullAddress;
	}
}
