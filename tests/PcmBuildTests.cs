using System.Collections.Generic;
using System.IO;
using System.Linq;
using audAssetBuilderProperties;
using rage.ToolLib.Encryption;
using Xunit;

namespace audStreamBuilder.Tests
{
    public class PcmBuildTests
    {
        [Fact]
        public void BuildsInterleavedBlocksSeekTableAndStreamFormat ()
        {
            var output = Input.Build (Input.TwoPcmStreams (), "PC");

            // 8192-byte blocks hold 14 packets, 7 a stream: blocks of 7, 7 and 2 packets a stream.
            var format = File.ReadAllBytes (Path.Combine (output, "SET.STREAMFORMAT"));
            Assert.Equal (12 + 2 * 16, format.Length);
            Assert.Equal (new uint[] { 3, Input.BlockBytes, 2 }, new[] { 0, 4, 8 }.Select (o => Input.ReadUInt32 (format, o)));
            var hashes = new[] { Input.ReadUInt32 (format, 12), Input.ReadUInt32 (format, 28) };
            Assert.Equal (new uint[] { 1, 2 }, hashes.OrderBy (h => h));
            Assert.Equal (4096u, Input.ReadUInt32 (format, 16));
            Assert.Equal (32000, System.BitConverter.ToUInt16 (format, 22));

            var seekTable = File.ReadAllBytes (Path.Combine (output, "SET.SEEKTABLE"));
            Assert.Equal (new uint[] { 0, 1792, 3584 }, new[] { 0, 4, 8 }.Select (o => Input.ReadUInt32 (seekTable, o)));

            // The last block is not padded: 512 bytes of headers and seek table, then 4 packets.
            var data = File.ReadAllBytes (Path.Combine (output, "SET.DATA"));
            Assert.Equal (2 * 8192 + 512 + 4 * 512, data.Length);
            var first = Input.Samples (4096, hashes[0] == 1 ? 0 : 10000);
            var second = Input.Samples (4096, hashes[0] == 1 ? 10000 : 0);
            Assert.Equal (first.Take (3584), data.Skip (512).Take (3584));
            Assert.Equal (second.Take (3584), data.Skip (512 + 3584).Take (3584));
            Assert.Equal (first.Skip (3584).Take (3584), data.Skip (8192 + 512).Take (3584));

            Assert.True (File.Exists (Path.Combine (output, "LEFT.XML")));
            Assert.Equal (4096u, new WaveProperties (Path.Combine (output, "RIGHT.XML")).BuiltAsset.NumberOfSamples);
        }

        private static List<DataStreamBase> PcStreams (string dir)
        {
            return Directory.GetFiles (dir, "*.DATA").OrderBy (f => f)
                .Select (f => (DataStreamBase) new DataStreamPC (f, new WaveProperties (Path.ChangeExtension (f, ".XML")), Input.PacketBytes))
                .ToList ();
        }

        [Fact]
        public void SerializeAlignsPacketDataFromTheFileStartAndPadsOnlyWhenAsked ()
        {
            var block = new LoadBlock (Input.BlockBytes, Input.PacketBytes, PcStreams (Input.TwoPcmStreams ()), "PC", "PCM");
            Assert.True (block.Build (null));
            var encrypter = EncrypterFactory.Create ("");
            foreach (var pad in new[] { true, false })
            {
                var memory = new MemoryStream ();
                var bw = new BinaryWriter (memory);
                bw.Write (new byte[100]);
                block.Serialize (bw, encrypter, pad);
                var bytes = memory.ToArray ();
                // 100 + 48 bytes of metadata + 14 seek entries end at 204; packet data starts at 512.
                Assert.True (bytes.Skip (204).Take (512 - 204).All (b => b == 0));
                Assert.Equal (Input.Samples (256, 0), bytes.Skip (512).Take (512));
                Assert.Equal (pad ? 8192 : 512 + 14 * 512, bytes.Length);
            }
        }

        [Fact]
        public void BlockHoldsPacketsUpToItsCapacityAndStopsWhenStreamsEnd ()
        {
            var streams = PcStreams (Input.TwoPcmStreams ());
            var packets = new[] { 7, 14, 16, 16 };
            var more = new[] { true, true, true, false };
            for (var i = 0; i < packets.Length; i++)
            {
                Assert.Equal (more[i], new LoadBlock (Input.BlockBytes, Input.PacketBytes, streams, "PC", "PCM").Build (null));
                Assert.All (streams, s => Assert.Equal (packets[i], s.NextPacketIndex));
            }
        }

        [Fact]
        public void MetadataAddPacketCountsSamplesAndRemovePacketUndoesTheLast ()
        {
            var dir = Input.NewDirectory ();
            // 300 samples: a full packet of 256, then the last packet's 44.
            var path = Input.WriteWave (dir, "ONE", Input.Samples (300, 0), 300);
            var stream = new DataStreamPC (path, new WaveProperties (Path.ChangeExtension (path, ".XML")), Input.PacketBytes);
            var metadata = StreamBlockMetadataBase.CreateStreamMetadata (stream);
            Assert.IsType<StreamBlockMetadataPCM> (metadata);
            metadata.AddPacket ();
            stream.NextPacket ();
            metadata.AddPacket ();
            Assert.Equal (2u, metadata.NumPackets);
            Assert.Equal (300u, metadata.NumSamples);
            metadata.RemovePacket ();
            Assert.Equal (1u, metadata.NumPackets);
            Assert.Equal (256u, metadata.NumSamples);
        }
    }
}
