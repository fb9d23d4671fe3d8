using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using audAssetBuilderProperties;
using rage.ToolLib.Encryption;
using Xunit;

namespace audStreamBuilder.Tests
{
    public class StreamKindTests
    {
        private const int FrameSamples = 1152;

        private static bool BigEndian (string platform)
        {
            return platform == "PS3" || platform == "XENON";
        }

        private static byte[] Words (IEnumerable<uint> values, int size, bool bigEndian)
        {
            return values.SelectMany (v =>
            {
                var bytes = BitConverter.GetBytes (v).Take (size).ToArray ();
                if (bigEndian)
                {
                    Array.Reverse (bytes);
                }
                return bytes;
            }).ToArray ();
        }

        private static bool FrameBased (string platform, string compressionType)
        {
            return platform == "PS3" || compressionType == "MP3";
        }

        private static uint Length (string platform, string compressionType)
        {
            if (FrameBased (platform, compressionType))
            {
                return 60 * FrameSamples - 100;
            }
            switch (compressionType)
            {
                case "ADPCM": return 16 * 1016 - 16;
                case "ATRAC9": return 16 * 8192 - 1000;
                case "PCM": return 4000;
                default: return 16000;
            }
        }

        /// <summary>
        /// One wave of the kind that the platform and compression type pick. PS3 and MP3: frames
        /// of frameBytes each, listed by a seek table of 16-bit frame sizes; Xenon and XMA2: 16
        /// packets of 1000 samples, listed by a big-endian seek table of the starts after packet
        /// 0; ADPCM, ATRAC9 and PCM: 16 plain packets.
        /// </summary>
        private static string WriteKind (string dir, string name, string platform, string compressionType, int frameBytes, uint nameHash = 1)
        {
            var data = Input.Samples (16 * Input.PacketBytes / 2, (int) nameHash);
            byte[] seekTable = null;
            if (FrameBased (platform, compressionType))
            {
                data = data.Take (60 * frameBytes).ToArray ();
                seekTable = Words (Enumerable.Repeat ((uint) frameBytes, 60), 2, BigEndian (platform));
            }
            else if (platform == "XENON" || compressionType == "XMA2")
            {
                seekTable = Words (Enumerable.Range (1, 15).Select (i => (uint) i * 1000), 4, true);
            }
            return Input.WriteWave (dir, name, data, Length (platform, compressionType), nameHash, compressionType: compressionType,
                seekTable: seekTable, bigEndian: BigEndian (platform));
        }

        private static DataStreamBase Open (string path, string platform, string compressionType, int packetBytes = Input.PacketBytes)
        {
            var wave = new WaveProperties (Path.ChangeExtension (path, ".XML"));
            switch (platform == "PC" ? compressionType : platform)
            {
                case "PS3": return new DataStreamPS3 (path, wave, packetBytes, platform);
                case "XENON": return new DataStreamXenon (path, wave, packetBytes, platform);
                case "MP3": return new DataStreamMP3 (path, wave, packetBytes, platform);
                case "XMA2": return new DataStreamXMA2 (path, wave, packetBytes, platform);
                case "ADPCM": return new DataStreamADPCM (path, wave, packetBytes, platform);
                case "ATRAC9": return new DataStreamATRAC9 (path, wave, packetBytes);
                default: return new DataStreamPC (path, wave, packetBytes);
            }
        }

        [Theory]
        [InlineData ("PS3", "PCM", 30 * FrameSamples)]
        [InlineData ("PC", "MP3", 30 * FrameSamples)]
        [InlineData ("XENON", "XMA2", 7000)]
        [InlineData ("PC", "XMA2", 7000)]
        [InlineData ("PC", "ADPCM", 7 * 1016)]
        [InlineData ("PC", "ATRAC9", 7 * 8192)]
        public void BuildsEachStreamKind (string platform, string compressionType, int secondBlockStart)
        {
            var dir = Input.NewDirectory ();
            // Frames of 100 and 120 bytes: packets of 5 and 4 frames, which end on different samples.
            WriteKind (dir, "LEFT", platform, compressionType, 100, 1);
            WriteKind (dir, "RIGHT", platform, compressionType, 120, 2);
            var output = Input.Build (dir, platform);

            var bigEndian = BigEndian (platform);
            var format = File.ReadAllBytes (Path.Combine (output, "SET.STREAMFORMAT"));
            var seekTable = File.ReadAllBytes (Path.Combine (output, "SET.SEEKTABLE"));
            var blocks = Input.ReadUInt32 (format, 0, bigEndian);
            Assert.Equal (blocks * 4, (uint) seekTable.Length);
            Assert.Equal ((uint) Math.Ceiling (new FileInfo (Path.Combine (output, "SET.DATA")).Length / 8192.0), blocks);
            Assert.Equal ((uint) secondBlockStart, Input.ReadUInt32 (seekTable, 4, bigEndian));
            Assert.Equal (Length (platform, compressionType), Input.ReadUInt32 (format, 16, bigEndian));
            Assert.Equal (32000, bigEndian ? format[22] << 8 | format[23] : BitConverter.ToUInt16 (format, 22));
            Assert.Equal (FrameBased (platform, compressionType) ? 16 : 0, format[25]);
        }

        [Theory]
        [InlineData ("PS3", "PCM", 12, "0-5759 5760-11519 63360-69019")]
        [InlineData ("PC", "MP3", 12, "0-5759 5760-11519 63360-69019")]
        [InlineData ("XENON", "XMA2", 16, "0-999 1000-1999 15000-15999")]
        [InlineData ("PC", "XMA2", 16, "0-999 1000-1999 15000-15999")]
        [InlineData ("PC", "ADPCM", 16, "0-1015 1016-2031 15240-16239")]
        [InlineData ("PC", "ATRAC9", 16, "0-8191 8192-16383 122880-130071")]
        [InlineData ("PC", "PCM", 16, "0-255 256-511 3840-3999")]
        public void EachKindGivesPacketStartAndEndSamplesUpToTheLastPacket (string platform, string compressionType, int packets, string firstSecondAndLast)
        {
            var stream = Open (WriteKind (Input.NewDirectory (), "ONE", platform, compressionType, 100), platform, compressionType);
            var ranges = new List<string> ();
            while (stream.NextStartSample () >= 0)
            {
                ranges.Add (stream.NextStartSample () + "-" + stream.NextEndSample ());
                stream.NextPacket ();
            }
            Assert.Equal (packets, ranges.Count);
            Assert.Equal (firstSecondAndLast, string.Join (" ", ranges[0], ranges[1], ranges.Last ()));
        }

        [Theory]
        [InlineData ("PS3", "PCM")]
        [InlineData ("PC", "MP3")]
        public void FramesArePackedGreedilyIntoPackets (string platform, string compressionType)
        {
            // 512-byte packets: frames 0-1 (400 bytes), 2-3 (500), 4 (100), 5 (500), 6 (50).
            var frames = new uint[] { 200, 200, 200, 300, 100, 500, 50 };
            var data = Input.Samples (775, 0);
            var path = Input.WriteWave (Input.NewDirectory (), "ONE", data, 7 * FrameSamples - 10,
                compressionType: compressionType, seekTable: Words (frames, 2, BigEndian (platform)), bigEndian: BigEndian (platform));
            var stream = Open (path, platform, compressionType);
            dynamic frameStream = stream;
            var packets = new List<string> ();
            for (var i = 0; stream.NextStartSample () >= 0; i++)
            {
                var start = stream.NextStartSample ();
                var end = stream.NextEndSample ();
                int bytes = frameStream.GetPacketSizeBytes (i);
                uint count = frameStream.GetPacketSizeFrames (i);
                Assert.Equal (data.Skip (frames.Take (start / FrameSamples).Sum (f => (int) f)).Take (bytes), stream.NextPacket ());
                packets.Add (string.Format ("{0}-{1}:{2}/{3}", start, end, bytes, count));
            }
            Assert.Equal (new[] { "0-2303:400/2", "2304-4607:500/2", "4608-5759:100/1", "5760-6911:500/1", "6912-8053:50/1" }, packets);
            // A frame boundary gives the bytes before it; any other sample wraps to the whole size.
            Assert.Equal (1000u, (uint) frameStream.GetSampleOffsetBytes (5u * FrameSamples));
            Assert.Equal (1550u, (uint) frameStream.GetSampleOffsetBytes (5u * FrameSamples + 1));
        }

        private static List<DataStreamBase> OpenAll (string platform, string compressionType, params int[] frameBytes)
        {
            var dir = Input.NewDirectory ();
            return frameBytes.Select ((f, i) => Open (WriteKind (dir, "S" + i, platform, compressionType, f), platform, compressionType)).ToList ();
        }

        private static byte[] Serialize (LoadBlock block)
        {
            var memory = new MemoryStream ();
            block.Serialize (new BinaryWriter (memory), EncrypterFactory.Create (null), false);
            return memory.ToArray ();
        }

        [Fact]
        public void TrimCutsTheLongerStreamAndSendsTheCutPacketAgainWithSamplesToSkip ()
        {
            // Block 0 holds packets up to frame 30 of the 100-byte stream and frame 32 of the 120-byte one.
            var streams = OpenAll ("PC", "MP3", 100, 120);
            var block = new LoadBlock (Input.BlockBytes, Input.PacketBytes, streams, "PC", "MP3");
            Assert.True (block.Build (null));
            Assert.Equal (2u * FrameSamples, streams[1].SamplesToSkip);
            Assert.Equal (7, streams[1].NextPacketIndex);
            // Stream 1's header: start packet, packets, skip, samples, frames, bytes.
            var header = Serialize (block);
            Assert.Equal (new uint[] { 6, 8, 0, 30 * FrameSamples, 32, 32 * 120 - 2 * 120 },
                Enumerable.Range (6, 6).Select (i => Input.ReadUInt32 (header, 4 * i)));

            var next = new LoadBlock (Input.BlockBytes, Input.PacketBytes, streams, "PC", "MP3");
            Assert.True (next.Build (null));
            Assert.Equal (30u * FrameSamples, next.BlockStartSample);
            Assert.Equal (0u, streams[1].SamplesToSkip);
            Assert.Equal (2u * FrameSamples, Input.ReadUInt32 (Serialize (next), 24 + 8));
        }

        [Fact]
        public void TrimRemovesAWholePacketThatStartsAtTheCutAndOffsetsFollow ()
        {
            // Room for 13 packets: 7 of stream 0, 6 of stream 1; stream 0's 7th starts where stream 1 ends.
            var streams = OpenAll ("PC", "PCM", 0, 0);
            var block = new LoadBlock (48 + 14 * 516, Input.PacketBytes, streams, "PC", "PCM");
            Assert.True (block.Build (null));
            Assert.Equal (6, streams[0].NextPacketIndex);
            Assert.Equal (0u, streams[0].SamplesToSkip);
            var bytes = Serialize (block);
            Assert.Equal (new uint[] { 0, 6, 0, 6 * 256 }, Enumerable.Range (0, 4).Select (i => Input.ReadUInt32 (bytes, 4 * i)));
            Assert.Equal (new uint[] { 6, 6 }, Enumerable.Range (6, 2).Select (i => Input.ReadUInt32 (bytes, 4 * i)));
            Assert.Equal (512 + 12 * 512, bytes.Length);
        }

        [Fact]
        public void CreateDataStreamGivesPS3StreamsAndRefusesOtherTags ()
        {
            var path = WriteKind (Input.NewDirectory (), "ONE", "PS3", "PCM", 100);
            var wave = new WaveProperties (Path.ChangeExtension (path, ".XML"));
            Assert.Throws<NotSupportedException> (() => DataStreamBase.CreateDataStream (path, wave, Input.PacketBytes, "PC"));
            Assert.IsType<DataStreamPS3> (DataStreamBase.CreateDataStream (path, wave, Input.PacketBytes, "ps3"));
        }
    }
}
