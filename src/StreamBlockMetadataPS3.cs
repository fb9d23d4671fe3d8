/*
 * Per-block PS3 metadata that adds running frame and byte totals to the base fields and writes
 * both totals, endian-fixed for the platform, after the base data. AddPacket reads the sizes of
 * the packet at the stream's NextPacketIndex, so it must be called before that packet is taken
 * from the stream.
 */
using System.IO;
using audAssetBuilderCommon;

namespace audStreamBuilder
{
    public class StreamBlockMetadataPS3 : StreamBlockMetadataBase
    {
        private readonly DataStreamPS3 m_stream;

        public StreamBlockMetadataPS3 (DataStreamBase stream)
            : base (stream)
        {
            m_stream = stream as DataStreamPS3;
            NumFrames = 0;
            NumBytes = 0;

            NumFramesInLastPacket = 0;
            NumBytesInLastPacket = 0;
        }

        // Add the size of NumFrames; NumBytes;
        public uint NumFrames { get; set; }

        public uint NumBytes { get; set; }

        public uint NumFramesInLastPacket { get; set; }

        public uint NumBytesInLastPacket { get; set; }

        /// <summary>
        /// The two extra 4-byte fields match the two uint writes in Serialize; LoadBlock sums this
        /// value when sizing its packet budget.
        /// </summary>
        public override int Size
        {
            get { return base.Size + 4 + 4; }
        }

        public override void Serialize (BinaryWriter bw, string platformId)
        {
            base.Serialize(bw, platformId);
            bw.Write (PlatformSpecific.FixEndian (NumFrames, platformId));
            bw.Write (PlatformSpecific.FixEndian (NumBytes, platformId));
        }

        public override void RemovePacket ()
        {
            base.RemovePacket ();
            // Only the most recent packet's frame and byte counts are stored, so this undoes
            // exactly one AddPacket.
            NumFrames -= NumFramesInLastPacket;
            NumBytes -= NumBytesInLastPacket;
        }

        public override void AddPacket ()
        {
            base.AddPacket();
            NumFramesInLastPacket = m_stream.GetPacketSizeFrames (m_stream.NextPacketIndex);

            // ps3 might still use this, so we leave it for now.
            NumBytesInLastPacket = (uint)(m_stream.GetPacketSizeBytes (m_stream.NextPacketIndex));
            NumFrames += NumFramesInLastPacket;
            NumBytes += NumBytesInLastPacket;
        }
    }
}
