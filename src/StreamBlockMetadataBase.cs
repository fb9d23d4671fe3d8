using System.IO;
using audAssetBuilderCommon;

namespace audStreamBuilder
{
    /// <summary>
    /// Per-stream header of one load block: where the stream's packets start in the block, how
    /// many there are, the samples to skip at the start and the samples the packets hold.
    /// </summary>
    public class StreamBlockMetadataBase
    {
        private readonly DataStreamBase m_dataStream;
        private uint m_numSamplesInLastPacket;

        public StreamBlockMetadataBase (DataStreamBase stream)
        {
            m_dataStream = stream;
        }

        public uint StartOffsetPackets { get; set; }
        public uint NumPackets { get; set; }
        public uint SamplesToSkip { get; set; }
        public uint NumSamples { get; set; }

        /// <summary>
        /// Must match Serialize: four uint fields.
        /// </summary>
        public virtual int Size
        {
            get { return 4 * sizeof (uint); }
        }

        public virtual void Serialize (BinaryWriter bw, string platformId)
        {
            bw.Write (PlatformSpecific.FixEndian (StartOffsetPackets, platformId));
            bw.Write (PlatformSpecific.FixEndian (NumPackets, platformId));
            bw.Write (PlatformSpecific.FixEndian (SamplesToSkip, platformId));
            bw.Write (PlatformSpecific.FixEndian (NumSamples, platformId));
        }

        /// <summary>
        /// Called before the stream's NextPacket advances the index, so the sample range read
        /// here is that of the packet being added.
        /// </summary>
        public virtual void AddPacket ()
        {
            m_numSamplesInLastPacket = (uint) (m_dataStream.NextEndSample () - m_dataStream.NextStartSample () + 1);
            NumPackets++;
            NumSamples += m_numSamplesInLastPacket;
        }

        /// <summary>
        /// Undoes the last AddPacket.
        /// </summary>
        public virtual void RemovePacket ()
        {
            NumPackets--;
            NumSamples -= m_numSamplesInLastPacket;
        }

        public static StreamBlockMetadataBase CreateStreamMetadata (DataStreamBase stream)
        {
            if (stream is DataStreamPS3)
            {
                return new StreamBlockMetadataPS3 (stream);
            }
            if (stream is DataStreamMP3)
            {
                return new StreamBlockMetadataMP3 (stream);
            }
            if (stream is DataStreamADPCM)
            {
                return new StreamBlockMetadataADPCM (stream);
            }
            if (stream is DataStreamATRAC9)
            {
                return new StreamBlockMetadataATRAC9 (stream);
            }
            if (stream is DataStreamXMA2)
            {
                return new StreamBlockMetadataXMA2 (stream);
            }
            if (stream is DataStreamPC)
            {
                return new StreamBlockMetadataPCM (stream);
            }
            // DataStreamXenon has no metadata class of its own.
            return new StreamBlockMetadataBase (stream);
        }
    }
}
