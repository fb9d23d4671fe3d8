/*
 * Holds one packet's sample range but writes only its start sample, as four bytes in platform byte
 * order, which matches Size.
 */
using System.IO;
using audAssetBuilderCommon;

namespace audStreamBuilder
{
    public class PacketSeekEntry
    {
        public static readonly int Size = 4;

        public uint StartSampleIndex { get; set; }
        public uint EndSampleIndex { get; set; }
        
        public void Serialize(BinaryWriter bw, string platformId)
        {
            bw.Write(PlatformSpecific.FixEndian(StartSampleIndex, platformId));
        }
    }
}
