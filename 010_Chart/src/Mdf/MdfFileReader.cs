using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace welsaLixChartLib
{
    /// <summary>
    /// Reads the channels of an ASAM MDF 4.x file: data groups (DG), channel groups (CG), channels (CN) with their
    /// conversions (CC), names and units (TX/MD), and the fixed-length records of the data blocks (DT, DL lists).
    /// </summary>
    public static class MdfFileReader
    {
        private const int MasterChannel = 2, VirtualMasterChannel = 3;

        /// <summary>
        /// Reads all numeric channels of the file; each takes the times of the master channel of its channel group.
        /// </summary>
        /// <param name="path">MDF 4 file</param>
        /// <returns>The channels in file order</returns>
        public static IList<RecordedChannel> Read(string path)
        {
            using (var stream = File.OpenRead(path))
            using (var reader = new BinaryReader(stream))
            {
                return Read(reader);
            }
        }

        private static IList<RecordedChannel> Read(BinaryReader reader)
        {
            string id = Encoding.ASCII.GetString(reader.ReadBytes(8));
            string version = Encoding.ASCII.GetString(reader.ReadBytes(8)).Trim();
            if (id != "MDF     " || !version.StartsWith("4", StringComparison.Ordinal))
                throw new NotSupportedException("Not an MDF 4 file (" + id.Trim() + " " + version + ")");

            var result = new List<RecordedChannel>();
            Block hd = Block.Read(reader, 64, "HD");
            for (long dgLink = hd.Links[0]; dgLink != 0;)
            {
                Block dg = Block.Read(reader, dgLink, "DG");
                int recordIdSize = dg.Data[0];
                byte[] data = ReadData(reader, dg.Links[2]);
                var groups = new List<ChannelGroup>();
                for (long cgLink = dg.Links[1]; cgLink != 0;)
                {
                    Block cg = Block.Read(reader, cgLink, "CG");
                    groups.Add(ReadChannelGroup(reader, cg));
                    cgLink = cg.Links[0];
                }
                SplitRecords(data, recordIdSize, groups);
                foreach (ChannelGroup group in groups)
                    result.AddRange(group.ToChannels());
                dgLink = dg.Links[0];
            }
            return result;
        }

        private static ChannelGroup ReadChannelGroup(BinaryReader reader, Block cg)
        {
            var group = new ChannelGroup
            {
                RecordId = BitConverter.ToUInt64(cg.Data, 0),
                RecordSize = BitConverter.ToInt32(cg.Data, 20) + BitConverter.ToInt32(cg.Data, 24),
            };
            for (long cnLink = cg.Links[1]; cnLink != 0;)
            {
                Block cn = Block.Read(reader, cnLink, "CN");
                var channel = new Channel
                {
                    Type = cn.Data[0],
                    DataType = cn.Data[2],
                    BitOffset = cn.Data[3],
                    ByteOffset = BitConverter.ToInt32(cn.Data, 4),
                    BitCount = BitConverter.ToInt32(cn.Data, 8),
                    Name = ReadText(reader, cn.Links[2]),
                    Unit = ReadText(reader, cn.Links[6]),
                    Comment = ReadText(reader, cn.Links[7]),
                    Conversion = Conversion.Read(reader, cn.Links[4]),
                };
                uint flags = BitConverter.ToUInt32(cn.Data, 12);
                if ((flags & 0x04) != 0)
                    channel.Precision = cn.Data[20];
                else if (channel.Conversion?.Precision >= 0)
                    channel.Precision = channel.Conversion.Precision;
                if ((flags & 0x10) != 0)
                {
                    channel.Min = BitConverter.ToDouble(cn.Data, 40);
                    channel.Max = BitConverter.ToDouble(cn.Data, 48);
                }
                else if ((flags & 0x08) != 0)
                {
                    channel.Min = BitConverter.ToDouble(cn.Data, 24);
                    channel.Max = BitConverter.ToDouble(cn.Data, 32);
                }
                if (string.IsNullOrEmpty(channel.Unit) && channel.Conversion != null)
                    channel.Unit = channel.Conversion.Unit;
                group.Channels.Add(channel);
                cnLink = cn.Links[0];
            }
            return group;
        }

        /// <summary>
        /// Gets the bytes of a data block: a DT block or a DL list of DT blocks.
        /// </summary>
        private static byte[] ReadData(BinaryReader reader, long link)
        {
            if (link == 0)
                return new byte[0];
            Block block = Block.Read(reader, link, null);
            switch (block.Id)
            {
                case "DT":
                    return block.Data;
                case "DL":
                    using (var buffer = new MemoryStream())
                    {
                        for (Block list = block; ;)
                        {
                            int count = BitConverter.ToInt32(list.Data, 4);
                            for (int i = 0; i < count; i++)
                            {
                                byte[] part = ReadData(reader, list.Links[1 + i]);
                                buffer.Write(part, 0, part.Length);
                            }
                            if (list.Links[0] == 0)
                                break;
                            list = Block.Read(reader, list.Links[0], "DL");
                        }
                        return buffer.ToArray();
                    }
                case "HL":
                    return ReadData(reader, block.Links[0]);
                default:
                    throw new NotSupportedException("MDF data block ##" + block.Id + " is not supported");
            }
        }

        /// <summary>
        /// Hands each record to its channel group (by record id when the data group holds several groups).
        /// </summary>
        private static void SplitRecords(byte[] data, int recordIdSize, List<ChannelGroup> groups)
        {
            if (groups.Count == 0)
                return;
            for (int pos = 0; pos < data.Length;)
            {
                ulong recordId = 0;
                for (int i = 0; i < recordIdSize; i++)
                    recordId |= (ulong)data[pos + i] << (8 * i);
                pos += recordIdSize;
                ChannelGroup group = recordIdSize == 0 ? groups[0] : groups.FirstOrDefault(g => g.RecordId == recordId);
                if (group == null)
                    throw new InvalidDataException("MDF record id " + recordId + " has no channel group");
                if (pos + group.RecordSize > data.Length)
                    break;
                group.Records.Add(new ArraySegment<byte>(data, pos, group.RecordSize));
                pos += group.RecordSize;
            }
        }

        /// <summary>
        /// Gets the text of a TX block, or the TX element (else all text) of an MD block.
        /// </summary>
        private static string ReadText(BinaryReader reader, long link)
        {
            if (link == 0)
                return string.Empty;
            Block block = Block.Read(reader, link, null);
            string text = Encoding.UTF8.GetString(block.Data).TrimEnd('\0');
            if (block.Id == "MD")
            {
                Match match = Regex.Match(text, "<TX>(.*?)</TX>", RegexOptions.Singleline);
                text = match.Success ? match.Groups[1].Value : Regex.Replace(text, "<[^>]*>", string.Empty);
                text = System.Net.WebUtility.HtmlDecode(text);
            }
            return text.Trim();
        }

        private sealed class Block
        {
            internal string Id;
            internal long[] Links;
            internal byte[] Data;

            internal static Block Read(BinaryReader reader, long position, string expected)
            {
                reader.BaseStream.Position = position;
                string id = Encoding.ASCII.GetString(reader.ReadBytes(4));
                if (!id.StartsWith("##", StringComparison.Ordinal) || (expected != null && id != "##" + expected))
                    throw new InvalidDataException("MDF block ##" + expected + " expected at " + position + ", found " + id);
                reader.ReadUInt32();
                long length = reader.ReadInt64();
                long linkCount = reader.ReadInt64();
                var block = new Block { Id = id.Substring(2), Links = new long[linkCount] };
                for (int i = 0; i < linkCount; i++)
                    block.Links[i] = reader.ReadInt64();
                block.Data = reader.ReadBytes((int)(length - 24 - 8 * linkCount));
                return block;
            }
        }

        private sealed class Conversion
        {
            internal int Type;
            internal int Precision = -1;
            internal string Unit;
            internal double[] Values;

            internal static Conversion Read(BinaryReader reader, long link)
            {
                if (link == 0)
                    return null;
                Block cc = Block.Read(reader, link, "CC");
                var conversion = new Conversion { Type = cc.Data[0], Unit = ReadText(reader, cc.Links[1]) };
                if ((BitConverter.ToUInt16(cc.Data, 2) & 0x01) != 0)
                    conversion.Precision = cc.Data[1];
                int count = BitConverter.ToUInt16(cc.Data, 6);
                conversion.Values = new double[count];
                for (int i = 0; i < count; i++)
                    conversion.Values[i] = BitConverter.ToDouble(cc.Data, 24 + 8 * i);
                return conversion;
            }

            /// <summary>
            /// Converts a raw value: identity, linear, rational and value-to-value tables (with and without interpolation).
            /// </summary>
            internal double Apply(double raw)
            {
                double[] p = Values;
                switch (Type)
                {
                    case 1:
                        return p[0] + p[1] * raw;
                    case 2:
                        return (p[0] * raw * raw + p[1] * raw + p[2]) / (p[3] * raw * raw + p[4] * raw + p[5]);
                    case 4:
                    case 5:
                        return Table(raw, Type == 4);
                    default:
                        return raw;
                }
            }

            private double Table(double raw, bool interpolate)
            {
                int n = Values.Length / 2;
                if (n == 0)
                    return raw;
                if (raw <= Values[0])
                    return Values[1];
                for (int i = 1; i < n; i++)
                {
                    double x0 = Values[2 * i - 2], x1 = Values[2 * i];
                    if (raw < x1)
                    {
                        if (interpolate)
                            return Values[2 * i - 1] + (Values[2 * i + 1] - Values[2 * i - 1]) * (raw - x0) / (x1 - x0);
                        return raw - x0 <= x1 - raw ? Values[2 * i - 1] : Values[2 * i + 1];
                    }
                }
                return Values[2 * n - 1];
            }
        }

        private sealed class Channel
        {
            internal int Type, DataType, BitOffset, ByteOffset, BitCount, Precision = 3;
            internal double Min = double.NaN, Max = double.NaN;
            internal string Name, Unit, Comment;
            internal Conversion Conversion;

            /// <summary>Numeric data types: unsigned/signed integers and floats, little and big endian.</summary>
            internal bool IsNumeric => DataType <= 5 && BitCount > 0 && BitCount <= 64;

            internal double ReadValue(ArraySegment<byte> record)
            {
                int bytes = (BitOffset + BitCount + 7) / 8;
                ulong raw = 0;
                bool bigEndian = DataType % 2 == 1;
                for (int i = 0; i < bytes && i < 8; i++)
                {
                    ulong b = record.Array[record.Offset + ByteOffset + i];
                    raw |= bigEndian ? b << (8 * (bytes - 1 - i)) : b << (8 * i);
                }
                raw >>= BitOffset;
                if (BitCount < 64)
                    raw &= (1UL << BitCount) - 1;
                double value;
                if (DataType >= 4)
                    value = BitCount == 16 ? (double)BitConverter.UInt16BitsToHalf((ushort)raw) : BitCount == 32 ? BitConverter.Int32BitsToSingle((int)raw) : BitConverter.Int64BitsToDouble((long)raw);
                else if (DataType >= 2 && BitCount < 64 && (raw & (1UL << (BitCount - 1))) != 0)
                    value = (long)(raw | ~((1UL << BitCount) - 1));
                else
                    value = DataType >= 2 ? (long)raw : (double)raw;
                return Conversion == null ? value : Conversion.Apply(value);
            }
        }

        private sealed class ChannelGroup
        {
            internal ulong RecordId;
            internal int RecordSize;
            internal readonly List<Channel> Channels = new List<Channel>();
            internal readonly List<ArraySegment<byte>> Records = new List<ArraySegment<byte>>();

            internal IEnumerable<RecordedChannel> ToChannels()
            {
                Channel master = Channels.FirstOrDefault(c => (c.Type == MasterChannel && c.IsNumeric) || c.Type == VirtualMasterChannel);
                double[] times = Records.Select((r, i) => master == null ? i : master.Type == VirtualMasterChannel ? master.Conversion?.Apply(i) ?? i : master.ReadValue(r)).ToArray();
                foreach (Channel channel in Channels.Where(c => c != master && c.Type == 0 && c.IsNumeric))
                {
                    yield return new RecordedChannel
                    {
                        Name = channel.Name,
                        Unit = channel.Unit,
                        Description = channel.Comment,
                        DecimalCount = channel.Precision,
                        Min = channel.Min,
                        Max = channel.Max,
                        Times = times,
                        Values = Records.Select(channel.ReadValue).ToArray(),
                    };
                }
            }
        }
    }
}
