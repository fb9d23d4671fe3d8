/*
 * Block metadata that adds NumFrames and NumBytes, both starting at zero, after the base fields.
 * The stream is kept through an as cast, which gives null for a stream that is not of this type.
 * AddPacket and RemovePacket only forward to the base.
 */
using System.IO;

namespace audStreamBuilder
{
    public class StreamBlockMetadataPCM : StreamBlockMetadataBase
    {
        private readonly DataStreamPC m_stream;

        public StreamBlockMetadataPCM(DataStreamBase stream) : base(stream)
        {
            m_stream = stream as DataStreamPC;
            NumFrames = 0;
            NumBytes = 0;
        }

        public uint NumFrames { get; set; }
        public uint NumBytes { get; set; }

        public override int Size
        {
            get
            {
                // Keep this in step with Serialize below: the base size plus 8 bytes for the two
                // counts, which are written in platform byte order.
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
            bw.Write(audAssetBuilderCommon.PlatformSpecific.FixEndian(NumFrames, platformId));
            bw.Write(audAssetBuilderCommon.PlatformSpecific.FixEndian(NumBytes, platformId));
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
