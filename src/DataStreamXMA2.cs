/*
 * Cuts the loaded data into fixed-size, zero-padded packets. Each packet's sample range comes from
 * a seek table of start samples, loaded from a .SEEKTABLE file beside the data file and deleted
 * once read. NextPacket advances NextPacketIndex and BlockPacketIndex. The range and time queries
 * read that index, so they describe the packet that will be returned next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using audAssetBuilderCommon;
using audAssetBuilderProperties;

namespace audStreamBuilder
{
    public class DataStreamXMA2 : DataStreamBase
    {
        #region Variables

        private readonly List<uint> m_seekTable;

        #endregion // Variables

        #region Constructor

        public DataStreamXMA2(string fileName, WaveProperties waveProperties, int streamingPacketBytes, string platform)
            : base(fileName, waveProperties, streamingPacketBytes, platform)
        {
            Platform = platform;
            // Replaces the base's file-length value with the built asset size, which NextPacket
            // uses to bound each packet; this must follow the base constructor.
            LengthInBytes = waveProperties.BuiltAsset.Size;
            m_seekTable = new List<uint>();

            LoadSeekTable(fileName);
        }

        #endregion // Constructor

        #region Properties

        /// <summary>
        /// Assignments store zero whatever the value, so this offset always reads back as zero.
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

        public string Platform { get; private set; }

        #endregion // Properties

        #region Private Methods

        private void LoadSeekTable(string fileName)
        {
            string seektableName = Path.ChangeExtension(fileName, ".SEEKTABLE");
            if (!File.Exists(seektableName))
            {
                throw new Exception("Unable to find seek table");
            }

            FileStream fileStream = new FileStream(seektableName, FileMode.Open, FileAccess.Read);
            BinaryReader reader = new BinaryReader(fileStream);
            long fileLength = fileStream.Length;
            // The leading 0 makes entry k the start sample of packet k, so a file of N entries
            // gives N + 1 packet starts.
            m_seekTable.Add(0);
            while (reader.BaseStream.Position < fileLength)
            {
                // Values are flipped on load and passed through FixEndian with Platform on every
                // read, and these two conversions together set the byte order used.
                m_seekTable.Add(PlatformSpecific.FlipEndian(reader.ReadUInt32()));
            }
            reader.Close();
            fileStream.Close();
            
            File.Delete(seektableName);
        }

        #endregion // Private Methods

        #region Public Methods
        
        public override int NextStartSample()
        {
            // Past the last table entry there is no further packet, so the stream reports no
            // further start there.
            if (NextPacketIndex == m_seekTable.Count)
            {
                return (-1);
            }

            return ((int)PlatformSpecific.FixEndian(m_seekTable[NextPacketIndex], Platform));
        }

        public override int NextEndSample()
        {
            // The last packet has no following start, so it ends at the format chunk's last
            // sample. With a table of 0, 4096 and 8192, packet 1 spans 4096 to 8191.
            if ((NextPacketIndex + 1) == m_seekTable.Count)
            {
                return ((int)LengthInSamples - 1);
            }

            return (((int)PlatformSpecific.FixEndian(m_seekTable[NextPacketIndex + 1], Platform)) - 1);
        }

        public override float NextStartTime()
        {
            int startSample = NextStartSample();

            if (startSample < 0)
            {
                return -1.0f;
            }

            return GetTimeMs((uint)startSample);
        }

        public override float NextEndTime()
        {
            int endSample = NextEndSample();
            if (endSample < 0)
            {
                return -1.0f;
            }

            return GetTimeMs((uint)endSample);
        }

        public override List<byte> NextPacket()
        {
            int start = NextPacketIndex * StreamingPacketBytes;
            // LengthInBytes is uint, so the difference is long and a start past the end clamps to
            // zero bytes. The rest of the packet is zero padding.
            int count = (int)Math.Max(Math.Min(StreamingPacketBytes, (LengthInBytes - start)), 0);
            List<byte> l_data = Data.GetRange(start, count);

            var l_paddingBytes = new List<byte>();
            for (var i = 0; i < StreamingPacketBytes - count; i++)
            {
                l_paddingBytes.Add(0);
            }
            l_data.AddRange(l_paddingBytes);

            ++NextPacketIndex;
	        ++BlockPacketIndex;

            return l_data;
        }

        #endregion // Public Methods
    }
}
