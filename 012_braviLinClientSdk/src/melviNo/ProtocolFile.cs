/*
 * Reaches protocol files of one base protocol through a ResourceLoader that is built fresh on
 * every call. Its path wraps the base protocol in two StringTable strings, and each static and
 * instance method routes through it.
 */
using System;
using braviLin.Client.Sdk.EventArgs;

namespace braviLin.Client.Sdk
{
	public class ProtocolFile : SdkClass
	{
		public int id { get; set; }

		public string base_protocol { get; set; }

		public string name { get; set; }

		public int size { get; set; }

		public string md5 { get; set; }

		public DateTime mtime { get; set; }

		public static ProtocolFile[] all(string baseProtocol)
		{
			return loader(baseProtocol).All();
		}

		public static ProtocolFile get(string baseProtocol, string name)
		{
			return loader(baseProtocol).Get(name);
		}

		public static byte[] download(string baseProtocol, string name)
		{
			return loader(baseProtocol).Download(name);
		}

		internal ProtocolFile()
		{
		}

		/// <summary>
		/// Uses this instance's base_protocol and name, so both must be set.
		/// </summary>
		public byte[] download()
		{
			return loader(base_protocol).Download(this.name);
		}

		private static ResourceLoader<ProtocolFile> loader(string baseProtocol)
		{
			// Each event's current delegate is passed as a value, so the loader does not see
			// handlers added after it is built.
			return new ResourceLoader<ProtocolFile>(StringTable.Get(38650) + baseProtocol + StringTable.Get(38538), TooManyAttempts, AccessDenied, NotFound, new ProtocolFileEventArgs(baseProtocol));
		}

		public static event NameEventHandler TooManyAttempts;

		public static event NameEventHandler AccessDenied;

		public static event NameEventHandler NotFound;
	}
}
