/*
 * Saves a list of index and byte-array pairs as indented JSON in a folder under the user's
 * application-data directory, and reads it back. Every load or save builds its path through
 * GetFullPath, which creates both nested folders first. Loading replaces CodingList each time, and
 * saving writes whatever CodingList holds.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace welsaLix.Protocols.Helper
{
	public class CodingSerializer
	{
		public class Coding
		{
			public uint Index { get; set; } = 0x0000;
			public byte[] Value { get; set; } = new byte[0x00];

			public Coding( uint _Index, byte[] _Value )
			{
				Index = _Index;
				if ( _Value != null )
				{
					Value = new byte[_Value.Length];
					// Copies the bytes so later changes to the caller's array don't alter this
					// entry; a null value keeps the empty default.
					Array.Copy( _Value, Value, Value.Length );
				}
			}
		}

		private static string GetFullPath( string fileName )
		{
			string partentFolder = Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.ApplicationData ), StringTable.nf( 3788 ) );
			Directory.CreateDirectory( partentFolder );
			string subFolder = Path.Combine( partentFolder, StringTable.nf( 3832 ) );
			Directory.CreateDirectory( subFolder );
			return Path.Combine( subFolder, fileName );
		}

		public List<Coding> CodingList = new List<Coding>();

		public bool CheckCodingExist( string jsonFileName )
		{
			return File.Exists( GetFullPath( jsonFileName ) );
		}

		public bool DeserializeCodingToFile( string jsonFileName )
		{
			// Cleared first so that a missing or unreadable file leaves an empty list, not stale
			// entries.
			CodingList = new List<Coding>();
			if ( !CheckCodingExist( jsonFileName ) ) return false;

			try
			{
				CodingList = JsonConvert.DeserializeObject<List<Coding>>( File.ReadAllText( GetFullPath( jsonFileName ) ) );
			}
			catch ( Exception ) { CodingList = new List<Coding>(); return false; }

			return true;
		}

		public bool SerializeCodingToFile( string jsonFileName )
		{
			string json = JsonConvert.SerializeObject( CodingList, Formatting.Indented );

			try
			{
				File.WriteAllText( GetFullPath( jsonFileName ), json );
			}
			catch ( Exception ) { return false; }

			return true;
		}
	}
}
