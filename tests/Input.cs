using System;
using System.IO;
using System.Linq;
using audStreamBuilder;

namespace audStreamBuilder.Tests
{
    /// <summary>
    /// Writes the input files the tool reads and runs the builder on them.
    /// </summary>
    public static class Input
    {
        public const uint BlockBytes = 8192;
        public const int PacketBytes = 512;

        public static string NewDirectory (string name = "MUSIC")
        {
            var dir = Path.Combine (Path.GetTempPath (), "audStreamBuilderTests", Path.GetRandomFileName (), name);
            Directory.CreateDirectory (dir);
            return dir;
        }

        /// <summary>
        /// 16-bit samples numbered from first, so each stream's bytes can be found in the output.
        /// </summary>
        public static byte[] Samples (int count, int first)
        {
            return Enumerable.Range (first, count).SelectMany (i => BitConverter.GetBytes ((short) i)).ToArray ();
        }

        /// <summary>
        /// LEFT and RIGHT, name hashes 1 and 2: 4096 samples in 512-byte packets, 16 packets of
        /// 256 samples a stream, unless RIGHT is given another length or rate.
        /// </summary>
        public static string TwoPcmStreams (ushort rightSampleRate = 32000, uint rightLength = 4096)
        {
            var dir = NewDirectory ();
            WriteWave (dir, "LEFT", Samples (4096, 0), 4096, nameHash: 1);
            WriteWave (dir, "RIGHT", Samples (4096, 10000), rightLength, nameHash: 2, sampleRate: rightSampleRate);
            return dir;
        }

        /// <summary>
        /// Writes NAME.DATA, NAME.FORMAT (big-endian when asked), NAME.XML and, when given,
        /// NAME.SEEKTABLE. Returns the .DATA path.
        /// </summary>
        public static string WriteWave (string dir, string name, byte[] data, uint lengthInSamples, uint nameHash = 1,
            ushort sampleRate = 32000, string compressionType = "PCM", byte[] seekTable = null, bool bigEndian = false)
        {
            var path = Path.Combine (dir, name + ".DATA");
            File.WriteAllBytes (path, data);
            var format = BitConverter.GetBytes (lengthInSamples).Concat (new byte[4])
                .Concat (BitConverter.GetBytes (sampleRate)).Concat (new byte[10]).ToArray ();
            if (bigEndian)
            {
                Array.Reverse (format, 0, 4);
                Array.Reverse (format, 8, 2);
            }
            File.WriteAllBytes (Path.ChangeExtension (path, ".FORMAT"), format);
            File.WriteAllText (Path.ChangeExtension (path, ".XML"), string.Format (
                "<WaveProperties><BuiltAsset><Name>{0}.WAV</Name><NameHash>{1}</NameHash><HeadRoom>0</HeadRoom>" +
                "<Size>{2}</Size><NumberOfSamples>{3}</NumberOfSamples><Compression>0</Compression>" +
                "<CompressionType>{4}</CompressionType></BuiltAsset></WaveProperties>",
                name, nameHash, data.Length, lengthInSamples, compressionType));
            if (seekTable != null)
            {
                File.WriteAllBytes (Path.ChangeExtension (path, ".SEEKTABLE"), seekTable);
            }
            return path;
        }

        public static string WriteSettings (string dir, string encryptionKey = "", string failBuildAtStage = null)
        {
            var path = Path.Combine (dir, "ProjectSettings.xml");
            var platform = "<Platform PlatformTag=\"{0}\" Encoder=\"{1}\" StreamingPacketBytes=\"" + PacketBytes +
                           "\" EncryptionKey=\"" + encryptionKey + "\" />";
            File.WriteAllText (path, "<ProjectSettings>" +
                (failBuildAtStage == null ? "" : "<FailBuildAtStage>" + failBuildAtStage + "</FailBuildAtStage>") +
                string.Format (platform, "PC", "PCMENCODER") + string.Format (platform, "PS3", "PS3ENCODER") +
                string.Format (platform, "XENON", "XMAENCODER") + "</ProjectSettings>");
            return path;
        }

        /// <summary>
        /// The tool's command line for the input directory, with its settings and output beside it.
        /// </summary>
        public static string[] Args (string inputDir, string platform, string encryptionKey = "", string failBuildAtStage = null)
        {
            var parent = Path.GetDirectoryName (inputDir);
            return new[]
            {
                "-input", inputDir, "-output", Path.Combine (parent, "out"), "-name", "SET", "-platform", platform,
                "-projectSettings", WriteSettings (parent, encryptionKey, failBuildAtStage), "-blockSize", BlockBytes.ToString ()
            };
        }

        /// <summary>
        /// Runs the builder and returns the output directory.
        /// </summary>
        public static string Build (string inputDir, string platform, params string[] extraArgs)
        {
            new StreamBuilder (Args (inputDir, platform).Concat (extraArgs).ToArray ()).Execute ();
            return Path.Combine (Path.GetDirectoryName (inputDir), "out");
        }

        public static uint ReadUInt32 (byte[] bytes, int offset, bool bigEndian = false)
        {
            var value = BitConverter.ToUInt32 (bytes, offset);
            return bigEndian ? (value >> 24) | ((value >> 8) & 0xFF00) | ((value << 8) & 0xFF0000) | (value << 24) : value;
        }
    }
}
