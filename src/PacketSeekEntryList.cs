/*
 * Writes each entry in list order at four bytes apiece, so an empty list writes nothing.
 */
using System.Collections.Generic;
using System.IO;
using audAssetBuilderCommon;

namespace audStreamBuilder
{
    public class PacketSeekEntryList : List<PacketSeekEntry>
    {
        public void Serialize(BinaryWriter bw, string platformId)
        {
            foreach (var entry in this)
            {
                entry.Serialize(bw, platformId);
            }
        }
    }
}
