/*
 * Cuts the loaded data buffer into fixed-size, zero-padded packets and reports each packet's
 * sample and time range. The range and time queries read NextPacketIndex, and only NextPacket
 * advances it, so the queries describe the packet that NextPacket will return next. The byte and
 * sample lengths come from the built asset properties, not from the loaded file.
 */
using System;
using System.Collections.Generic;
using audAssetBuilderProperties;

namespace audStreamBuilder
{
    public class DataStreamADPCM : DataStreamBase
    {
        private readonly uint m_LengthInBytes;
        private readonly uint m_LengthInSamples;

        public DataStreamADPCM(string fileName, WaveProperties waveProperties, int streamingPacketBytes, string platform)
            : base(fileName, waveProperties, streamingPacketBytes, platform)

        {
            m_LengthInBytes = waveProperties.BuiltAsset.Size;
            m_LengthInSamples = waveProperties.BuiltAsset.NumberOfSamples;
        }

        public override int NextStartSample()
        {
            // Each packet covers (StreamingPacketBytes - 4) * 4 / 2 samples. With 2048-byte
            // packets that is 2044 * 4 / 2 = 4088, so packet 2 starts at sample 8176.
            int startSample = NextPacketIndex * ((StreamingPacketBytes - 4) * 4 / 2);

            if (startSample >= m_LengthInSamples)
            {
                return -1;
            }

            return startSample;
        }

        public override int NextEndSample()
        {
            // This uses the same per-packet sample count as the start, so packet 0 with 2048-byte
            // packets ends at 4087.
            int endSample = (NextPacketIndex + 1) * ((StreamingPacketBytes - 4) * 4 / 2) - 1;

            if (endSample >= m_LengthInSamples)
            {
                // The last packet's end is clamped to the last sample, count - 1.
                return NextStartSample() == -1 ? -1 : (int)(m_LengthInSamples - 1);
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
            // The uint length minus the int start is computed as long, so a start past the end
            // gives a negative value that Math.Max clamps to zero. For example, with 5000 bytes
            // and 2048-byte packets, packet 2 starts at 4096 and takes 904 bytes.
            int count = (int)Math.Max(Math.Min(StreamingPacketBytes, (m_LengthInBytes - start)), 0);

            List<byte> l_data = Data.GetRange(start, count);

            var l_paddingBytes = new List<byte>();
            // Zero padding makes every returned packet exactly StreamingPacketBytes long, so the
            // last packet above gets 1144 zeros.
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
