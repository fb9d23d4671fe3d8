/*
 * Holds the state shared by every stream type: the whole data file read into memory, the format
 * values parsed from a companion file, and the packet counters that subclasses advance.
 * Construction reads the data file and then the matching .FORMAT file, deleting each after
 * reading, so a given set of input files can build only one stream. Subclasses supply packet
 * cutting and the sample-range queries. GetTimeMs and GetSamples convert between samples and
 * milliseconds using SampleRate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using audAssetBuilderCommon;
using audAssetBuilderProperties;

namespace audStreamBuilder
{
    public abstract partial class DataStreamBase
    {
        private readonly string m_platform;

        public abstract int NextStartSample();
        public abstract int NextEndSample();
        public abstract float NextStartTime();
        public abstract float NextEndTime();
        public abstract List<byte> NextPacket();

        protected DataStreamBase(string fileName, WaveProperties waveProperties, int streamingPacketBytes, string platform)
        {
            m_platform = platform;

            NameHash = waveProperties.BuiltAsset.NameHash;
            HeadRoom = (short)waveProperties.BuiltAsset.HeadRoom;
            StreamingPacketBytes = streamingPacketBytes;
            Data = new List<byte>();
            // The HeadRoom set above is overwritten by LoadFormatChunk. The data file is already
            // deleted when the format file is read, which is fine because only its path is used.
            LoadDataChunk(fileName);
            LoadFormatChunk(fileName);
        }

        public uint NameHash { get; set; }
        public List<byte> Data { get; private set; }
        public byte Format { get; private set; }
        public int StreamingPacketBytes { get; private set; }
        public ushort SampleRate { get; private set; }
        public uint LengthInSamples { get; set; }
        public short HeadRoom { get; set; }
        public uint LengthInBytes { get; set; }
        public int NextPacketIndex { get; set; }
        public uint SamplesToSkip { get; set; }
        public virtual uint PacketSeekOffset { get; set; }
        public bool IsComplete { get; set; }
        public uint BlockPacketIndex { get; set; }
        public ushort LoopBegin { get; set; }

        private void LoadDataChunk(string fileName)
        {
            FileStream fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read);
            BinaryReader reader = new BinaryReader(fileStream);
            long fileLength = fileStream.Length;
            while (reader.BaseStream.Position < fileLength)
            {
                Data.Add(reader.ReadByte());
            }
            reader.Close();
            fileStream.Close();

            // LengthInBytes is the file's size. XMA2 streams replace it, and the other fixed-size
            // streams keep their own length from the asset properties.
            LengthInBytes = (uint)fileLength;

            File.Delete(fileName);
        }

        private void LoadFormatChunk(string fileName)
        {
            // The companion file name is the data path with its extension swapped.
            string formatName = Path.ChangeExtension(fileName, ".FORMAT");
            if (!File.Exists(formatName))
            {
                throw (new Exception("Unable to find format chunk"));
            }

            FileStream fileStream = new FileStream(formatName, FileMode.Open, FileAccess.Read);
            BinaryReader reader = new BinaryReader(fileStream);
            
            // Reads 20 bytes in this order: sample count, a skipped int, sample rate, headroom,
            // loop begin, two skipped shorts, a skipped byte and the format byte. Loop begin is
            // taken without byte-order fixing.
            LengthInSamples = PlatformSpecific.FixEndian(reader.ReadUInt32(), m_platform);
            reader.ReadInt32();     // Unknown parameter 1
            SampleRate = PlatformSpecific.FixEndian(reader.ReadUInt16(), m_platform);
            HeadRoom = PlatformSpecific.FixEndian(reader.ReadInt16(), m_platform);
            LoopBegin = reader.ReadUInt16();
            reader.ReadUInt16();     // Loop end sample
            reader.ReadUInt16();     // Unknown parameter 2
            reader.ReadByte();      // Unknown parameter 3
            Format = reader.ReadByte();

            Console.WriteLine("{0}: length {1}, sampleRate {2}, headroom {3}, format {4}", 
                fileName, LengthInSamples, SampleRate, HeadRoom, Format);
            reader.Close();
            fileStream.Close();

            File.Delete(formatName);
        }

        public float GetTimeMs(uint sampleIndex)
        {
            // Divides by samples per millisecond: sample 4410 at 44100 Hz gives 4410 / 44.1 = 100
            // ms. A SampleRate of 0 yields infinity, or NaN for sample 0.
            return ((float)sampleIndex / (((float)SampleRate) * 0.001f));
        }

        public uint GetSamples(float timeInMS)
        {
            // This is the inverse of GetTimeMs, rounded with Math.Round's default to-even midpoint
            // rule, so 100 ms at 44100 Hz gives 4410.
            return (uint)Math.Round(timeInMS * ((float)SampleRate) * 0.001f);
        }
    }
}
