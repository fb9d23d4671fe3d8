/*
 * Cuts the loaded data into fixed-size, zero-padded packets and maps each one to a sample range at
 * two bytes per sample. The range and time queries describe the packet at NextPacketIndex, which
 * only NextPacket advances. The byte and sample lengths come from the built asset properties. The
 * base reads the format file with the fixed "PC" byte order.
 */
using System;
using System.Collections.Generic;
using audAssetBuilderProperties;

namespace audStreamBuilder
{
    public class DataStreamPC : DataStreamBase
    {
        private readonly uint m_lengthInBytes;
        private readonly uint m_lengthInSamples;
        public DataStreamPC(string fileName, WaveProperties waveProperties, int streamingPacketBytes)
            : base(fileName, waveProperties, streamingPacketBytes, "PC")

        {
            m_lengthInBytes = waveProperties.BuiltAsset.Size;
            m_lengthInSamples = waveProperties.BuiltAsset.NumberOfSamples;
        }

        public override int NextStartSample()
        {
            // The product is divided only after multiplying, so with 2048-byte packets packet 3
            // starts at 3 * 2048 / 2 = 3072.
            int start = NextPacketIndex * StreamingPacketBytes / 2;

            if (start >= m_lengthInSamples)
            {
                return -1;
            }

            return start;
        }

        public override int NextEndSample()
        {
            // Packet 3 with 2048-byte packets ends at 4 * 2048 / 2 - 1 = 4095.
            int end = (NextPacketIndex + 1) * StreamingPacketBytes / 2 - 1;

            if (end >= m_lengthInSamples)
            {
                // The final packet's end is clamped to the last sample; -1 only once the start is
                // past the end too.
                return NextStartSample() == -1 ? -1 : ((int)(m_lengthInSamples - 1));
            }

            return end;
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
	    // This is computed as long, so a start beyond the asset size gives zero bytes rather than
	    // a negative count. The loop below pads the rest with zeros.
	    int count = (int)Math.Max(Math.Min(StreamingPacketBytes, (m_lengthInBytes - start)), 0);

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
    }
}
