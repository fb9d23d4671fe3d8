/*
 * Splits the loaded data buffer into fixed-size, zero-padded packets. Sample ranges follow a fixed
 * grid of 8192 samples per packet that does not depend on the packet byte size. The range and time
 * queries read NextPacketIndex, which only NextPacket advances, so they describe the packet
 * NextPacket returns next. The byte and sample lengths come from the built asset properties.
 */
using System;
using System.Collections.Generic;
using audAssetBuilderCommon;
using audAssetBuilderProperties;

namespace audStreamBuilder
{
    public class DataStreamATRAC9 : DataStreamBase
    {
        private readonly uint m_LengthInBytes;
        private readonly uint m_LengthInSamples;

        /// <summary>
        /// The base reads the format chunk with the fixed "PC" platform for byte order, whatever
        /// the target.
        /// </summary>
        public DataStreamATRAC9(string fileName, WaveProperties waveProperties, int streamingPacketBytes)
            : base(fileName, waveProperties, streamingPacketBytes, "PC")

        {
            m_LengthInBytes = waveProperties.BuiltAsset.Size;
            m_LengthInSamples = waveProperties.BuiltAsset.NumberOfSamples;
        }

        public override int NextStartSample()
        {
            // 1024 * 8 = 8192, so packet 3 covers samples 24576 to 32767 before clamping.
            int samplesPerPacket = 1024 * 8;

            int startSample = NextPacketIndex * samplesPerPacket;
            if (startSample >= m_LengthInSamples)
            {
                return -1;
            }

            return startSample;
        }

        public override int NextEndSample()
        {
            int samplesPerPacket = 1024 * 8;

            int endSample = (NextPacketIndex + 1) * samplesPerPacket - 1;
            // The final end sample is clamped to the last sample, and no -1 is returned here even
            // after the stream ends.
            if (endSample >= m_LengthInSamples)
            {
                return (int)m_LengthInSamples - 1;
            }

            return endSample;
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
            // The uint length minus the int start is long-typed, so a start past the end yields
            // zero bytes rather than a negative count. The loop below fills the rest of the packet
            // with zeros.
            int count = (int)Math.Max(Math.Min(StreamingPacketBytes, (m_LengthInBytes - start)), 0);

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
