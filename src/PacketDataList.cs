/*
 * Holds one stream's packets for a single block as separate byte lists, so that trimming can
 * shorten the last packet or drop it, and writes all packets back to back.
 */
using System.Collections.Generic;
using System.IO;
using rage;
using audAssetBuilderCommon;
using audAssetBuilderProperties;

namespace audStreamBuilder
{
    public class PacketDataList
    {
        private readonly List<List<byte>> m_packetData;

        public PacketDataList ()
        {
            Count = 0;
            m_packetData = new List<List<byte>> ();
        }

        public int Count { get; private set; }

        /// <summary>
        /// Count is kept in step with the list by hand, so additions and removals must go through
        /// these methods.
        /// </summary>
        public void RemovePacket (int index)
        {
            m_packetData.RemoveAt (index);
            Count -= 1;
        }

        /// <summary>Trims the specified number of bytes off the last packet</summary>
        public void TrimLastPacket (uint numBytesToTrim)
        {
            // numBytesToTrim must not exceed the last packet's length; the bytes come off the
            // packet's end.
            var packet = m_packetData[Count - 1];
            packet.RemoveRange ((int)(packet.Count - numBytesToTrim), (int)numBytesToTrim);
        }

        public void AddPacket (IEnumerable<byte> collection)
        {
            var packet = new List<byte> (collection);
            m_packetData.Add (packet);
            Count += 1;
        }

        /// <summary>
        /// Total bytes over all packets; LoadBlock uses it to pad this stream's data to a 16-byte
        /// multiple.
        /// </summary>
        public int ComputeSize ()
        {
            int count = 0;
            foreach (var packet in m_packetData)
            {
                count += packet.Count;
            }
            return count;
        }

        /// <summary>
        /// Packets are written in order, with no length prefix or padding between them.
        /// </summary>
        public void Serialize (BinaryWriter bw)
        {
            foreach (var packet in m_packetData)
            {
                foreach (var dataByte in packet)
                {
                    bw.Write (dataByte);
                }
            }
        }
    }
}
