/*
 * Splits built audio data into streaming packets using a seek table read from a sidecar
 * ".SEEKTABLE" file beside the source file, which is deleted once read. The PS3 stream reads
 * 16-bit frame byte sizes and greedily packs whole 1152-sample frames into packets no larger than
 * the packet byte budget. It replays that packing from frame zero on every query. The Xenon stream
 * reads 32-bit packet start samples and cuts the data into equal-size packets padded with zeros.
 * In both, NextPacket advances NextPacketIndex and BlockPacketIndex, so start and end queries for
 * a packet must be made before NextPacket returns it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using audAssetBuilderCommon;

namespace audStreamBuilder
{
    public class DataStreamPS3 : DataStreamBase
    {
        /// <summary>
        /// Each seek table entry is one frame of this many samples, so frame 3 starts at sample
        /// 3456.
        /// </summary>
        private const int SAMPLES_PER_FRAME = 1152;
        /// <summary>
        /// Entries are kept as read from the file, and each read passes through FixEndian with
        /// Platform before use.
        /// </summary>
        private readonly List<ushort> m_seekTable;
        /// <summary>
        /// Byte budget that each packed packet must not exceed.
        /// </summary>
        private readonly int m_streamingPacketBytes;
        private int m_numFrames;

        public DataStreamPS3(string fileName, audAssetBuilderProperties.WaveProperties waveProperties, int streamingPacketBytes, string platform) : 
            base(fileName, waveProperties, streamingPacketBytes, platform)
        {
            Platform = platform;
            m_streamingPacketBytes = streamingPacketBytes;

            m_seekTable = new List<ushort>();

            // A missing seek table makes construction throw.
            string seekFilePath = Path.ChangeExtension(fileName, ".SEEKTABLE");
            if (!File.Exists(seekFilePath))
            {
                throw new Exception("Unable to find seek table");
            }


            // LoadSeekTable deletes the sidecar file, so building a second stream from the same
            // file name would throw.
            LoadSeekTable(fileName);
        }

        public override uint PacketSeekOffset
        {
            get => base.PacketSeekOffset;

            // The assigned value is ignored and 0 is always stored.
            set { base.PacketSeekOffset = 0; }
        }

        public string Platform { get; private set; }

        private void LoadSeekTable(string fileName)
        {
            string seekFilePath = Path.ChangeExtension(fileName, ".SEEKTABLE");

            if (!File.Exists(seekFilePath))
            {
                throw new Exception("Unable to find seek table");
            }

            FileStream inputFile = new FileStream(seekFilePath, FileMode.Open, FileAccess.Read);
            BinaryReader reader = new BinaryReader(inputFile);
            long fileLength = inputFile.Length;

            // Reads two bytes per entry until the end of the file; an odd trailing byte makes
            // ReadUInt16 throw EndOfStreamException.
            while (reader.BaseStream.Position < fileLength)
            {
                m_seekTable.Add(reader.ReadUInt16());
            }

            reader.Close();
            inputFile.Close();

            File.Delete(seekFilePath);

            // One entry per frame, so the frame count equals the entry count.
            m_numFrames = m_seekTable.Count;
        }


        public override float NextStartTime()
        {
            int sampleOffset = NextStartSample();

            if (sampleOffset >= 0)
                return GetTimeMs((uint)sampleOffset);

            return -1.0f;
        }


        public override float NextEndTime()
        {
            int sampleOffset = NextEndSample();

            // An end sample of 0 is treated the same as not found and yields -1.
            if (sampleOffset > 0)
                return GetTimeMs((uint)sampleOffset);

            return -1.0f;
        }

        public override List<byte> NextPacket()
        {
            // Both values come from the current NextPacketIndex, before it is incremented below.
            int frameOffset = GetFrameOffset(NextPacketIndex);
            int packetSizeBytes = GetPacketSizeBytes(NextPacketIndex);
            if (frameOffset < 0 || packetSizeBytes < 0)
            {
                throw new Exception("Unable to retrieve next packet");
            }

            NextPacketIndex++;
            BlockPacketIndex++;

            return Data.GetRange(frameOffset, packetSizeBytes);
        }

        /// <summary>
        /// Sums frame sizes from the packet's first frame while they fit the budget, e.g. sizes
        /// 700,700,700 with budget 2048 give 1400; an index past the last packet gives 0.
        /// </summary>
        public int GetPacketSizeBytes(int packetIndex)
        {
            int packetSize = 0;
            var frameStartIndex = ComputeFrameIndexFromPacket(packetIndex);

            if (frameStartIndex >= 0)
            {
                uint streamingPacketSize = 0;

                for (int frameIndex = frameStartIndex; frameIndex < m_numFrames; frameIndex++)
                {
                    var frameSize =
                        PlatformSpecific.FixEndian(m_seekTable[frameIndex], Platform);

                    if (streamingPacketSize + frameSize > m_streamingPacketBytes)
                        break;

                    streamingPacketSize += frameSize;
                }

                packetSize = (int)streamingPacketSize;
            }

            return packetSize;
        }

        /// <summary>
        /// Sums frame sizes while subtracting 1152 samples per frame, so sample offset 2304 returns
        /// the size of frames 0 and 1; an offset that is not a multiple of 1152 never reaches zero
        /// and returns the size of all frames.
        /// </summary>
        public uint GetSampleOffsetBytes(uint sampleOffset)
        {
            uint byteOffset = 0;

            for (int frameIndex = 0; frameIndex < m_numFrames; frameIndex++)
            {
                if (sampleOffset == 0)
                    return byteOffset;

                var frameSize = PlatformSpecific.FixEndian(m_seekTable[frameIndex], Platform);
                byteOffset += frameSize;
                sampleOffset -= SAMPLES_PER_FRAME;
            }

            return byteOffset;
        }

        /// <summary>
        /// Uses the same packing as GetPacketSizeBytes but counts frames, giving 2 for sizes
        /// 700,700,700 with budget 2048.
        /// </summary>
        public uint GetPacketSizeFrames(int packetIndex)
        {
            uint packetFrames = 0;

            var frameStartIndex = ComputeFrameIndexFromPacket(packetIndex);

            if (frameStartIndex >= 0)
            {
                uint streamingPacketSize = 0;

                for (int frameIndex = frameStartIndex; frameIndex < m_numFrames; frameIndex++)
                {
                    var frameSize =
                        PlatformSpecific.FixEndian(m_seekTable[frameIndex], Platform);

                    if (streamingPacketSize + frameSize > m_streamingPacketBytes)
                        break;

                    streamingPacketSize += frameSize;
                    packetFrames++;
                }
            }

            return packetFrames;
        }


        /// <summary>
        /// A packet's byte offset is the sum of the sizes of all frames before its first frame; -1
        /// if the packet does not exist.
        /// </summary>
        private int GetFrameOffset(int packetIndex)
        {
            if (packetIndex == 0)
                return 0;

            int frameOffset = -1;

            var frameIndex = ComputeFrameIndexFromPacket(packetIndex);

            if (frameIndex >= 0)
            {
                frameOffset = 0;
                for (int i = 0; i < frameIndex; i++)
                {
                    ushort frameSize = PlatformSpecific.FixEndian(m_seekTable[i], Platform);
                    frameOffset += frameSize;
                }
            }

            return frameOffset;
        }


        /// <summary>
        /// A packet's first sample is its first frame index times 1152.
        /// </summary>
        public override int NextStartSample()
        {
            if (NextPacketIndex == 0)
                return 0;

            var frameIndex = ComputeFrameIndexFromPacket(NextPacketIndex);

            if (frameIndex >= 0)
            {
                return frameIndex * SAMPLES_PER_FRAME;
            }

            return -1;
        }

        /// <summary>
        /// The end is the sample before the first frame that does not fit, e.g. sizes 700 each with
        /// budget 2048 stop at frame 2, giving 2303; if every remaining frame fits, it is the
        /// stream's last sample.
        /// </summary>
        public override int NextEndSample()
        {
            int packetEndSamples = -1;

            var frameIndex = ComputeFrameIndexFromPacket(NextPacketIndex);
            if (frameIndex >= 0)
            {
                uint streamingPacketSize = 0;

                int i = frameIndex;
                for (; i < m_numFrames; i++)
                {
                    var frameSize = PlatformSpecific.FixEndian(m_seekTable[i], Platform);

                    if (streamingPacketSize + frameSize > m_streamingPacketBytes)
                    {
                        packetEndSamples = i * SAMPLES_PER_FRAME - 1;
                        break;
                    }

                    streamingPacketSize += frameSize;
                }

                if (i == m_numFrames)
                {
                    packetEndSamples = (int)LengthInSamples - 1;
                }
            }

            return packetEndSamples;
        }

        /// <summary>
        /// Replays the greedy packing from frame zero and returns the first frame of the requested
        /// packet, e.g. sizes 700,700,700 with budget 2048 put frame 2 at the start of packet 1; -1
        /// if there are fewer packets. Each call is linear in the frame count.
        /// </summary>
        private int ComputeFrameIndexFromPacket(int packetIndex)
        {
            if (packetIndex == 0)
                return 0;

            uint streamingPacketSize = 0;
            uint actualPacketIndex = 0;
            int packetFrameIndex = -1;

            for (int frameIndex = 0; frameIndex < m_numFrames; frameIndex++)
            {
                var frameSize = PlatformSpecific.FixEndian(m_seekTable[frameIndex], Platform);

                if (streamingPacketSize + frameSize > m_streamingPacketBytes)
                {
                    // The frame that overflows opens the next packet and counts as its first
                    // contents.
                    streamingPacketSize = frameSize;
                    actualPacketIndex++;
                }
                else
                    streamingPacketSize += frameSize;

                if (actualPacketIndex == packetIndex)
                {
                    packetFrameIndex = frameIndex;
                    break;
                }
            }

            return packetFrameIndex;
        }
    }


    public class DataStreamXenon : DataStreamBase
    {
        /// <summary>
        /// Start sample of each packet, with a leading 0 for packet zero.
        /// </summary>
        private readonly List<uint> m_seekTable;

        public DataStreamXenon(string fileName, audAssetBuilderProperties.WaveProperties waveProperties, int streamingPacketBytes, string platform) :
            base(fileName, waveProperties, streamingPacketBytes, "XBOX360")
        {
            Platform = platform;
            // Byte length from the built asset, used by NextPacket to clamp the last packet.
            LengthInBytes = waveProperties.BuiltAsset.Size;
            m_seekTable = new List<uint>();
            
            LoadSeekTable(fileName);

        }

        public override uint PacketSeekOffset
        {
            get => base.PacketSeekOffset;

            set { base.PacketSeekOffset = 0; }
        }

        public string Platform { get; private set; }

        private void LoadSeekTable(string fileName)
        {
            string seekFilePath = Path.ChangeExtension(fileName, ".SEEKTABLE");

            if (!File.Exists(seekFilePath))
            {
                throw new Exception("Unable to find seek table");
            }

            FileStream inputFile = new FileStream(seekFilePath, FileMode.Open, FileAccess.Read);
            BinaryReader reader = new BinaryReader(inputFile);
            long fileLength = inputFile.Length;
            // The leading 0 makes entry i the start sample of packet i.
            m_seekTable.Add(0);
            while (reader.BaseStream.Position < fileLength)
            {
                m_seekTable.Add(reader.ReadUInt32());
            }

            reader.Close();
            inputFile.Close();

            File.Delete(seekFilePath);
        }

        public override int NextStartSample()
        {
            // Once NextPacketIndex passes the last table entry, there is no later packet start,
            // so this returns -1.
            if (NextPacketIndex == m_seekTable.Count)
                return -1;

            return (int)PlatformSpecific.FixEndian(m_seekTable[NextPacketIndex], Platform);
        }

        public override int NextEndSample()
        {
            // The last packet ends at the stream's final sample.
            if (NextPacketIndex + 1 == m_seekTable.Count)
                return (int)LengthInSamples - 1;

            // A packet ends one sample before the next one starts, so a next start of 4096 gives
            // 4095.
            return (int)PlatformSpecific.FixEndian(m_seekTable[NextPacketIndex + 1], Platform) - 1;
        }


        public override float NextStartTime()
        {
            int sampleOffset = NextStartSample();

            if (sampleOffset < 0)
                return -1.0f;

            return GetTimeMs((uint)sampleOffset);
        }


        public override float NextEndTime()
        {
            int sampleOffset = NextEndSample();

            if (sampleOffset < 0)
                return -1.0f;

            return GetTimeMs((uint)sampleOffset);
        }

        public override List<byte> NextPacket()
        {
      
            // Packets have a fixed size, so packet 3 with 2048-byte packets starts at byte 6144.
            int packetOffset = NextPacketIndex * StreamingPacketBytes;
            // Clamps to the bytes that remain, and to 0 past the end of the asset.
            int packetSize = (int)Math.Max(Math.Min(StreamingPacketBytes, LengthInBytes - packetOffset), 0);
            List<byte> result = Data.GetRange(packetOffset, packetSize);
            List<byte> padding = new List<byte>();
            // Zero padding makes every packet exactly StreamingPacketBytes long.
            for (int i = 0; i < StreamingPacketBytes - packetSize; i++)
            {
                padding.Add(0);
            }
            result.AddRange(padding);

            NextPacketIndex++;
            BlockPacketIndex++;

            return result;
        }
    }
}
