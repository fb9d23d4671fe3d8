/*
 * Block metadata that adds frame and byte counts, both starting at zero, after what the base
 * writes. m_stream holds the stream cast with as, which is null for any other stream type. Adding
 * and removing packets only defer to the base.
 */
using System.IO;
using audAssetBuilderCommon;

namespace audStreamBuilder
{
    public class StreamBlockMetadataADPCM : StreamBlockMetadataBase
    {
        private readonly DataStreamADPCM m_stream;

        public StreamBlockMetadataADPCM(DataStreamBase stream) : base(stream)
        {
            m_stream = stream as DataStreamADPCM;
            NumFrames = 0;
            NumBytes = 0;
        }

        public uint NumFrames { get; set; }
        public uint NumBytes { get; set; }

        public override int Size
        {
            get
            {
                // Size must stay in step with Serialize: it is the base size plus eight bytes for
                // the two uint counts written after the base fields.
                int size = base.Size;
                
                // NumFrames,NumBytes
                size += 2 * sizeof(uint);

                return (size);
            }
        }

        public override void Serialize(BinaryWriter bw, string platformId)
        {
            base.Serialize(bw, platformId);

            // Serialize data
            bw.Write(PlatformSpecific.FixEndian(NumFrames, platformId));
            bw.Write(PlatformSpecific.FixEndian(NumBytes, platformId));
        }

        public override void RemovePacket()
        {
            base.RemovePacket();
        }

        public override void AddPacket()
        {
            base.AddPacket();
        }
    }
}
