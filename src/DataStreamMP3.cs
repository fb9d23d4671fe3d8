/*
 * Cuts the loaded data into variable-length packets made of whole frames, using a seek table that
 * lists each frame's byte size. A packet starts at some frame and takes the following frames while
 * their total stays within the streaming packet size. Packet boundaries are therefore found by
 * replaying this greedy grouping from the first frame. Sample ranges assume 1152 samples per
 * frame. NextPacket advances the NextPacketIndex and BlockPacketIndex that the range and time
 * queries read. Unlike the fixed-size streams, packets here are not padded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using audAssetBuilderCommon;
using audAssetBuilderProperties;

namespace audStreamBuilder
{
    public class DataStreamMP3 : DataStreamBase
    {
        #region Constants

        private const int SAMPLES_PER_FRAME = 1152;

        #endregion // Constants

        #region Variables

        /// <summary>
        /// The table holds raw frame sizes in file byte order, one per frame, and every read passes
        /// through FixEndian with Platform.
        /// </summary>
        private readonly List<ushort> m_seekTable;
        private readonly int m_streamingPacketBytes;
        private int m_numFrames;

        #endregion // Variables

        #region Constructor

        public DataStreamMP3(string fileName, WaveProperties waveProperties, int streamingPacketBytes, string platform)
            : base(fileName, waveProperties, streamingPacketBytes, platform)
        {
            // Platform and the seek table are set only after the base constructor has already
            // consumed and deleted the data and format files.
            Platform = platform;
            m_streamingPacketBytes = streamingPacketBytes;
            m_seekTable = new List<ushort>();
            string seektableName = Path.ChangeExtension(fileName, ".SEEKTABLE");
            if (!File.Exists(seektableName))
            {
                throw (new Exception("Unable to find seek table"));
            }

            LoadSeekTable(fileName);
        }

        #endregion // Constructor

        #region Properties

        /// <summary>
        /// Any assigned value is discarded and zero is stored, so this offset always reads back as
        /// zero.
        /// </summary>
        public override uint PacketSeekOffset
        {
            get
            {
                return (base.PacketSeekOffset);
            }
            set
            {
                base.PacketSeekOffset = 0;
            }
        }

        public string Platform {get; private set; }

        #endregion // Properties

        #region Private Methods

        private void LoadSeekTable(string fileName)
        {
            string seektableName = Path.ChangeExtension(fileName, ".SEEKTABLE");
            if (!File.Exists(seektableName))
            {
                throw (new Exception("Unable to find seek table"));
            }

            FileStream fileStream = new FileStream(seektableName, FileMode.Open, FileAccess.Read);
            BinaryReader reader = new BinaryReader(fileStream);
            long fileLength = fileStream.Length;
            while (reader.BaseStream.Position < fileLength)
            {
                m_seekTable.Add(reader.ReadUInt16());
            }
            reader.Close();
            fileStream.Close();

            File.Delete(seektableName);

            m_numFrames = m_seekTable.Count;
        }

        #endregion // Private Methods

        #region Public Methods

        public override float NextStartTime()
        {
            int startSample = NextStartSample();
            if (startSample >= 0)
            {
                return (GetTimeMs((uint)startSample));
            }

            return (-1.0f);
        }

        public override float NextEndTime()
        {
            int endSample = NextEndSample();

            // Only a positive end sample yields a time, so an end sample of 0 returns -1.0 like
            // the no-packet case.
            if (endSample > 0)
            {
                return (GetTimeMs((uint)endSample));
            }

            return (-1.0f);
        }

        public override List<byte> NextPacket()
        {
            int start = GetFrameOffset(NextPacketIndex);
            int count = GetPacketSizeBytes(NextPacketIndex);
            // GetFrameOffset returns -1 for a packet index past the last frame, which raises this
            // exception.
            if (start < 0 || count < 0)
            {
                throw (new Exception("Unable to retrieve next packet"));
            }

            ++NextPacketIndex;
            ++BlockPacketIndex;

            // The packet is the byte run of its frames, so its length varies and stays within
            // m_streamingPacketBytes.
            return (Data.GetRange(start, count));
        }

        public int GetPacketSizeBytes(int packetIndex)
        {
            int packetSizeBytes = 0;
            // Take a limit of 1000 and frames of 400 bytes each. Packet 0 holds frames 0 and 1
            // (800 bytes), because adding frame 2 would reach 1200.
            int frameIndex = ComputeFrameIndexFromPacket(packetIndex);
            if (frameIndex >= 0)
            {
                uint packetSize = 0;
                for (int i = frameIndex; i < m_numFrames; i++)
                {
                    uint frameSize = PlatformSpecific.FixEndian(m_seekTable[i], Platform);
                    if (packetSize + frameSize > m_streamingPacketBytes)
                    {
                        break;
                    }
                    packetSize += frameSize;
                }
                packetSizeBytes = (int)packetSize;
            }

            return packetSizeBytes;
        }

        /// <summary>
        /// Adds one frame size per 1152 samples until the remaining count reaches exactly zero or
        /// the frames run out. For example, 2304 samples gives the byte offset of frame 2.
        /// </summary>
        public uint GetSampleOffsetBytes(uint sampleOffset)
        {
            uint offsetBytes = 0;
            for (int i = 0; i < m_numFrames; i++)
            {
                if (sampleOffset == 0)
                {
                    break;
                }

                uint frameSize = PlatformSpecific.FixEndian(m_seekTable[i], Platform);
                offsetBytes += frameSize;
                sampleOffset -= SAMPLES_PER_FRAME;
            }

            return offsetBytes;
        }

        /// <summary>
        /// This is the same walk as GetPacketSizeBytes but counts frames instead; in the 400-byte
        /// example, packet 0 has 2 frames.
        /// </summary>
        public uint GetPacketSizeFrames(int packetIndex)
        {
            uint packetSizeFrames = 0;
            int frameIndex = ComputeFrameIndexFromPacket(packetIndex);
            if (frameIndex >= 0)
            {
                uint packetSize = 0;
                for (int i = frameIndex; i < m_numFrames; i++)
                {
                    uint frameSize = PlatformSpecific.FixEndian(m_seekTable[i], Platform);
                    if (packetSize + frameSize > m_streamingPacketBytes)
                    {
                        break;
                    }
                    packetSize += frameSize;
                    ++packetSizeFrames;
                }
            }
            return packetSizeFrames;
        }

        /// <summary>
        /// Sums the sizes of all frames before the packet's first frame; in the 400-byte example,
        /// packet 1 starts at byte 800.
        /// </summary>
        private int GetFrameOffset(int packetIndex)
        {
            if (packetIndex == 0)
            {
                return 0;
            }

            int frameOffset = -1;
            int frameIndex = ComputeFrameIndexFromPacket(packetIndex);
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

        public override int NextStartSample()
        {
            if (NextPacketIndex == 0)
            {
                return 0;
            }

            int frameIndex = ComputeFrameIndexFromPacket(NextPacketIndex);
            if (frameIndex >= 0)
            {
                // Packet 1 starting at frame 2 begins at sample 2 * 1152 = 2304.
                return (frameIndex * SAMPLES_PER_FRAME);
            }

            return (-1);
        }

        public override int NextEndSample()
        {
            int sampleIndex = -1;
            int frameIndex = ComputeFrameIndexFromPacket(NextPacketIndex);
            if (frameIndex >= 0)
            {
                uint packetSize = 0;
                int i;
                for (i = frameIndex; i < m_numFrames; i++)
                {
                    ushort frameSize = PlatformSpecific.FixEndian(m_seekTable[i], Platform);
                    if (packetSize + frameSize > m_streamingPacketBytes)
                    {
                        // The first frame that does not fit starts the next packet, so this packet
                        // ends one sample before it; a break at frame 2 gives 2303.
                        sampleIndex = i * SAMPLES_PER_FRAME - 1;
                        break;
                    }
                    packetSize += frameSize;
                }
                // Running off the end of the table means this is the last packet, which ends at
                // the format chunk's last sample.
                if (i == m_numFrames)
                {
                    sampleIndex = (int)LengthInSamples - 1;
                }
            }

            return sampleIndex;
        }

        /// <summary>
        /// Replays the grouping: a frame that would overflow the running total starts a new packet
        /// and becomes its first frame. In the 400-byte example, frame 2 starts packet 1, so asking
        /// for packet 1 returns 2. Returns -1 when the table ends before packetIndex is reached,
        /// and each call rescans from frame 0.
        /// </summary>
        private int ComputeFrameIndexFromPacket(int packetIndex)
        {
            if (packetIndex == 0)
            {
                return 0;
            }

            uint startPacketSize = 0;
            uint curPacketIndex = 0;
            int frameIndex = -1;

            for (int i = 0; i < m_numFrames; i++)
            {
                ushort frameSize = PlatformSpecific.FixEndian(m_seekTable[i], Platform);
                if (startPacketSize + frameSize > m_streamingPacketBytes)
                {
                    startPacketSize = frameSize;
                    ++curPacketIndex;
                }
                else
                {
                    startPacketSize += frameSize;
                }
                if (curPacketIndex == packetIndex)
                {
                    frameIndex = i;
                    break;
                }
            }

            return (frameIndex);
        }

        #endregion // Public Methods
    }
}
