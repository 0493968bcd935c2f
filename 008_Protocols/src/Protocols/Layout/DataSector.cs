/*
 * Describes one region of a memory image. It records the region's place in a source file
 * (FileAddress, Length), its target location (PhysicalAddress and/or a one-byte LogicalAddress),
 * and its read-only and write-protection flags. ImportSectorData uses FileAddress and Length to
 * cut the region out of a whole file buffer. The constructors differ only in which of name,
 * logical address and physical address they set; fields left out stay empty, zero or false.
 */
using System;

namespace welsaLix.Protocols.Layout
{
	public class DataSector
	{
		private string _Name = string.Empty;
		private byte _LogicalAddress = 0x00;
		private uint _PhysicalAddress = 0x00;
		private bool _ReadOnly = false;
		private bool _WriteProtection = false;
		private uint _FileAddress = 0x00;
		private uint _Length = 0x00;

		public string Name { get { return _Name; } set { _Name = value; } }
		public byte LogicalAddress { get { return _LogicalAddress; } set { _LogicalAddress = value; } }
		public uint PhysicalAddress { get { return _PhysicalAddress; } set { _PhysicalAddress = value; } }
		/// <summary>
		/// Gives the inclusive last address: a start of 0x1000 with Length 0x200 gives 0x11FF. With
		/// Length 0 the uint arithmetic wraps to one below the start.
		/// </summary>
		public uint PhysicalEndAddress { get { return PhysicalAddress + Length - 1; } }
		public bool ReadOnly { get { return _ReadOnly; } set { _ReadOnly = value; } }
		public bool WriteProtection { get { return _WriteProtection; } set { _WriteProtection = value; } }
		public uint FileAddress { get { return _FileAddress; } set { _FileAddress = value; } }
		public uint Length { get { return _Length; } set { _Length = value; } }

		public byte[] ImportSectorData( byte[] fileData )
		{
			// Returns null instead of throwing when fileData is null or too short. For example, a
			// 0x100-byte buffer with FileAddress 0xF0 and Length 0x20 fails the copy.
			byte[] result = new byte[Length];
			try
			{
				Array.Copy( fileData, FileAddress, result, 0, Length );
			}
			catch ( Exception ) { result = null; }

			return result;
		}

		/// <summary>
		/// Overloads without a logical address leave LogicalAddress at zero.
		/// </summary>
		public DataSector( uint _PhysicalAddress, uint _FileAddress, uint _Length )
		{
			Name = string.Empty;
			PhysicalAddress = _PhysicalAddress;
			FileAddress = _FileAddress;
			Length = _Length;
			ReadOnly = false;
			WriteProtection = false;
		}

		public DataSector( string _Name, uint _PhysicalAddress, uint _FileAddress, uint _Length )
		{
			Name = _Name;
			PhysicalAddress = _PhysicalAddress;
			FileAddress = _FileAddress;
			Length = _Length;
			ReadOnly = false;
			WriteProtection = false;
		}

		public DataSector( byte _LogicalAddress, uint _FileAddress, uint _Length, bool _ReadOnly = false, bool _WriteProtection = false )
		{
			Name = string.Empty;
			LogicalAddress = _LogicalAddress;
			// Overloads with a logical address but no physical one set PhysicalAddress to zero.
			PhysicalAddress = 0;
			FileAddress = _FileAddress;
			Length = _Length;
			ReadOnly = _ReadOnly;
			WriteProtection = _WriteProtection;
		}

		public DataSector( string _Name, byte _LogicalAddress, uint _FileAddress, uint _Length, bool _ReadOnly = false, bool _WriteProtection = false )
		{
			Name = _Name;
			LogicalAddress = _LogicalAddress;
			PhysicalAddress = 0;
			FileAddress = _FileAddress;
			Length = _Length;
			ReadOnly = _ReadOnly;
			WriteProtection = _WriteProtection;
		}

		public DataSector( byte _LogicalAddress, uint _PhysicalAddress, uint _FileAddress, uint _Length, bool _ReadOnly = false, bool _WriteProtection = false )
		{
			Name = string.Empty;
			LogicalAddress = _LogicalAddress;
			PhysicalAddress = _PhysicalAddress;
			FileAddress = _FileAddress;
			Length = _Length;
			ReadOnly = _ReadOnly;
			WriteProtection = _WriteProtection;
		}

		public DataSector( string _Name, byte _LogicalAddress, uint _PhysicalAddress, uint _FileAddress, uint _Length, bool _ReadOnly = false, bool _WriteProtection = false )
		{
			Name = _Name;
			LogicalAddress = _LogicalAddress;
			PhysicalAddress = _PhysicalAddress;
			FileAddress = _FileAddress;
			Length = _Length;
			ReadOnly = _ReadOnly;
			WriteProtection = _WriteProtection;
		}
	}
}
