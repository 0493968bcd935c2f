using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace welsaLix.LivePatch
{
	/// <summary>
	/// Patches a control unit's data container (.bdc) for the custom fast logger or live tuning, and its definition (.a2l).
	/// A configuration finds its hook by a pattern of the catalog (PatternCatalog: hex bytes, mask 'x' = byte must match,
	/// '?' = any byte); the payload of the chosen type goes into the first free (erased, PatchRegion.marker) 16-byte aligned
	/// region, followed by the signature (SignatureBytes) that marks the file as patched; the pattern's '?' bytes are pointed
	/// at the payload (little-endian offset).
	/// </summary>
	public static class PatchedEcu
	{
		public class PatchConfiguration
		{
			public string BrandGroup;

			public string[] type;

			internal string Name;

			internal PatternCatalog.PatternEntry Pattern;

			/// <summary>Payload per patch type (PatchType).</summary>
			internal Dictionary<string, byte[]> Payloads = new Dictionary<string, byte[]>();

			/// <summary>Definition (A2L) lines per patch type, added to the module.</summary>
			internal Dictionary<string, string> Definitions = new Dictionary<string, string>();

			internal byte[] Signature = SignatureBytes.SignatureBlob;

			public override string ToString()
			{
				return BrandGroup + " " + Name;
			}
		}

		/// <summary>Catalog pattern i, payloads and definitions 2i / 2i+1 for fast logger / live tuning.</summary>
		private static readonly byte[][] CatalogPayloads = { PayloadBytes.PayloadOne, PayloadBytes.PayloadTwo, PayloadBytes.PayloadThree, PayloadBytes.PayloadFour };

		private static readonly string[] CatalogDefinitions = { MultiLineTemplates.TemplateFirst, MultiLineTemplates.TemplateSecond, MultiLineTemplates.TemplateThird, MultiLineTemplates.TemplateFourth };

		/// <summary>The catalog's configurations whose pattern and payloads are known (the encrypted catalog is not in the repo: none now).</summary>
		public static IEnumerable<PatchConfiguration> Configurations
		{
			get
			{
				PatternCatalog.PatternEntry[] patterns = PatternCatalog.PatternData.Patterns;
				for (int i = 0; i < patterns.Length && 2 * i + 1 < CatalogPayloads.Length; i++)
				{
					if (ParsePattern(patterns[i]) == null || CatalogPayloads[2 * i] == null || CatalogPayloads[2 * i + 1] == null)
					{
						continue;
					}
					PatchConfiguration configuration = new PatchConfiguration { BrandGroup = "ECU", Name = (i + 1).ToString(), Pattern = patterns[i], type = new[] { PatchType.FAST_LOGGER, PatchType.LIVE_TUNING } };
					configuration.Payloads[PatchType.FAST_LOGGER] = CatalogPayloads[2 * i];
					configuration.Payloads[PatchType.LIVE_TUNING] = CatalogPayloads[2 * i + 1];
					configuration.Definitions[PatchType.FAST_LOGGER] = CatalogDefinitions[2 * i];
					configuration.Definitions[PatchType.LIVE_TUNING] = CatalogDefinitions[2 * i + 1];
					yield return configuration;
				}
			}
		}

		public static string GetPatchLog()
		{
			return LogState.PublicLog;
		}

		private static void Log(string text)
		{
			LogState.PublicLog += text + Environment.NewLine;
		}

		/// <summary>Patches the container for the configuration's first type. 0 = patched; 1 = pattern not found; 2 = already patched; 3 = no free region; 4 = no payload for the type; 5 = file error.</summary>
		public static int ApplyPatch(PatchConfiguration configuration, string inputPath, string outputPath)
		{
			LogState.PublicLog = string.Empty;
			string type = configuration.type.FirstOrDefault();
			byte[] payload;
			if (type == null || !configuration.Payloads.TryGetValue(type, out payload) || payload == null)
			{
				Log("No patch of type " + type + " for " + configuration + ".");
				return 4;
			}

			byte[] data;
			try
			{
				data = File.ReadAllBytes(inputPath);
			}
			catch (Exception ex)
			{
				Log("Cannot read " + inputPath + ": " + ex.Message);
				return 5;
			}

			byte[] signature = configuration.Signature ?? new byte[0];
			if (signature.Length > 0 && Find(data, signature, null) >= 0)
			{
				Log("The file is already patched.");
				return 2;
			}

			byte?[] pattern = ParsePattern(configuration.Pattern);
			int hook = pattern == null ? -1 : Find(data, null, pattern);
			if (hook < 0)
			{
				Log("Patch pattern not found: this control unit software is not supported.");
				return 1;
			}

			PatchMemory.PatchRegion region = FindFreeRegion(data, payload.Length + signature.Length);
			if (region == null)
			{
				Log("No free space for the patch.");
				return 3;
			}

			Array.Copy(payload, 0, data, region.startAddress, payload.Length);
			Array.Copy(signature, 0, data, region.startAddress + payload.Length, signature.Length);
			byte[] target = BitConverter.GetBytes(region.startAddress);
			for (int i = 0, n = 0; i < pattern.Length; i++)
			{
				if (pattern[i] == null)
				{
					data[hook + i] = n < target.Length ? target[n++] : (byte)0;
				}
			}
			PatchRegistry.PrimaryRegion = region;

			try
			{
				File.WriteAllBytes(outputPath, data);
			}
			catch (Exception ex)
			{
				Log("Cannot write " + outputPath + ": " + ex.Message);
				return 5;
			}
			Log(string.Format("Hook found at 0x{0:X8}, {1} patch ({2} bytes) written at 0x{3:X8}.", hook, type, payload.Length, region.startAddress));
			return 0;
		}

		/// <summary>Adds the definitions of the configuration's types to the A2L module (before its last "/end MODULE"). 0 = patched; 1 = no module; 4 = no definition; 5 = file error.</summary>
		public static int ApplyDefinitionPatch(PatchConfiguration configuration, string inputPath, string outputPath)
		{
			LogState.PublicLog = string.Empty;
			StringBuilder definitions = new StringBuilder();
			foreach (string type in configuration.type)
			{
				string definition;
				if (!configuration.Definitions.TryGetValue(type, out definition) || definition == null)
				{
					Log("No definition of type " + type + " for " + configuration + ".");
					return 4;
				}
				definitions.AppendLine(definition);
			}

			try
			{
				string a2l = File.ReadAllText(inputPath);
				int end = a2l.LastIndexOf("/end MODULE", StringComparison.Ordinal);
				if (end < 0)
				{
					Log("No MODULE in " + inputPath + ".");
					return 1;
				}
				File.WriteAllText(outputPath, a2l.Insert(end, definitions.ToString()));
			}
			catch (Exception ex)
			{
				Log("Cannot patch " + inputPath + ": " + ex.Message);
				return 5;
			}
			return 0;
		}

		/// <summary>Pattern bytes, null where the mask says any byte; null if the entry is not a pattern.</summary>
		private static byte?[] ParsePattern(PatternCatalog.PatternEntry entry)
		{
			if (entry == null || entry.Pattern == null || entry.Mask == null)
			{
				return null;
			}
			string hex = entry.Pattern.Replace(" ", string.Empty);
			if (hex.Length == 0 || hex.Length != 2 * entry.Mask.Length)
			{
				return null;
			}
			byte?[] pattern = new byte?[entry.Mask.Length];
			for (int i = 0; i < pattern.Length; i++)
			{
				byte value;
				if (entry.Mask[i] == '?')
				{
					pattern[i] = null;
				}
				else if (entry.Mask[i] == 'x' && byte.TryParse(hex.Substring(2 * i, 2), System.Globalization.NumberStyles.HexNumber, null, out value))
				{
					pattern[i] = value;
				}
				else
				{
					return null;
				}
			}
			return pattern;
		}

		private static int Find(byte[] data, byte[] bytes, byte?[] pattern)
		{
			int length = bytes != null ? bytes.Length : pattern.Length;
			for (int offset = 0; offset + length <= data.Length; offset++)
			{
				int i = 0;
				while (i < length && (bytes != null ? data[offset + i] == bytes[i] : (pattern[i] == null || data[offset + i] == pattern[i])))
				{
					i++;
				}
				if (i == length)
				{
					return offset;
				}
			}
			return -1;
		}

		/// <summary>First 16-byte aligned run of erased bytes long enough for the patch.</summary>
		private static PatchMemory.PatchRegion FindFreeRegion(byte[] data, int size)
		{
			PatchMemory.PatchRegion region = new PatchMemory.PatchRegion();
			for (uint start = 0; start + size <= data.Length; start += 16)
			{
				region.startAddress = start;
				if (region.Is16byteAligned && Enumerable.Range((int)start, size).All(i => data[i] == region.marker))
				{
					return region;
				}
			}
			return null;
		}
	}
}
