/*
 * Packs interleaved packets from several parallel data streams into one fixed-size streaming
 * block, then serializes and encrypts it. The constructor sizes a packet budget from the block
 * size, the per-stream metadata headers and the packet plus seek-entry size. Build hands out
 * packets in order of start sample, trims every stream back to the earliest common end and lays
 * out per-stream packet offsets. The stream objects are shared with later blocks, and Build reads
 * and writes their packet cursor, SamplesToSkip, PacketSeekOffset and IsComplete, so blocks must
 * be built one after another in file order. Serialize must follow Build, since it writes the
 * metadata, seek tables and packet data that Build filled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using rage.ToolLib.Encryption;

namespace audStreamBuilder
{
    public class LoadBlock
    {
        /// <summary>
        /// Packet budget for the whole block, shared by all streams together rather than given to
        /// each stream; set once in the constructor.
        /// </summary>
        private int m_PacketsPerBlock;
        private List<DataStreamBase> m_DataStreams;
        private int m_NumStreams;
        private int m_NumOfPackets;
        private string m_Platform;
        private string m_CompressionType;
        /// <summary>
        /// One entry per stream, in the same order as m_DataStreams; m_StreamBlockMetadataList and
        /// m_PacketSeekTable are indexed the same way, so all three must grow and shrink together.
        /// </summary>
        private List<PacketDataList> m_Packets;
        private List<StreamBlockMetadataBase> m_StreamBlockMetadataList;
        private List<PacketSeekEntryList> m_PacketSeekTable;
        private uint m_StreamingBlockBytes;
        private int m_StreamingPacketSize;

        /// <summary>
        /// Next start sample of the earliest stream when Build began, which the caller stores in
        /// the block seek table; BlockSampleRate is that same stream's rate.
        /// </summary>
        public uint BlockStartSample { get; private set; }
        public uint BlockSampleRate { get; private set; }

        public LoadBlock (uint streamingBlockBytes, int streamingPacketSize, List<DataStreamBase> streams, string platform, string compressionType)
        {
            m_StreamingBlockBytes = streamingBlockBytes;
            m_StreamingPacketSize = streamingPacketSize;
            m_Platform = platform;
            m_CompressionType = compressionType;
            m_DataStreams = streams;
            m_NumStreams = streams.Count;
            m_NumOfPackets = 0;
            m_Packets = new List<PacketDataList> ();
            m_StreamBlockMetadataList = new List<StreamBlockMetadataBase> ();
            m_PacketSeekTable = new List<PacketSeekEntryList> ();
            BlockStartSample = 0;
            BlockSampleRate = 0;

            var metadataHeaderSize = 0;

            for (int i = 0; i < m_DataStreams.Count; i++)
            {
                var stream = m_DataStreams[i];
                // Each new block resets the shared stream's BlockPacketIndex, so the value from
                // the previous block never carries over.
                stream.BlockPacketIndex = 0;
                var blockPacketDataList = new PacketDataList ();
                var packetSeekTable = new PacketSeekEntryList ();
                m_Packets.Add (blockPacketDataList);
                m_PacketSeekTable.Add (packetSeekTable);
                StreamBlockMetadataBase metadata = StreamBlockMetadataBase.CreateStreamMetadata (stream);
                // Header sizes are summed so that the packet budget below only counts the bytes
                // left after all metadata.
                metadataHeaderSize += metadata.Size;
                m_StreamBlockMetadataList.Add (metadata);
            }
            // Example: with a 16384-byte block, 120 bytes of headers, 2048-byte packets and, say,
            // a seek entry size of 8, this is floor(16264 / 2056) = 7, and the decrement below
            // leaves 6. The uint minus int subtraction is done in long arithmetic, so headers
            // larger than the block give a negative budget instead of wrapping.
            m_PacketsPerBlock = (int) (Math.Floor ((m_StreamingBlockBytes - metadataHeaderSize) /
                                                   ((float) (streamingPacketSize + PacketSeekEntry.Size))));
            // Make space at the end of the block for kBlockMarker.
            m_PacketsPerBlock--;
        }

        /// <summary>
        /// Fills the block and reports whether any packet went in. A false result means every
        /// stream is exhausted, and the caller stops making blocks. If any packet was added, each
        /// stream must hold at least one, or an exception is raised.
        /// </summary>
        public bool Build (StreamWriter debugOut)
        {
            var minSampleIndex = Int32.MaxValue;
            int candidateStartSample;
            var packetAssigned = false;
            int iChannel;
            for (iChannel = 0; iChannel < m_NumStreams; iChannel++)
            {
                // A pending SamplesToSkip means the previous block's trim rewound this stream by
                // one packet. That packet goes into this block first, without waiting its turn,
                // and the count of its samples already covered by the previous block is recorded
                // in this block's metadata.
                if (m_DataStreams[iChannel].SamplesToSkip > 0)
                {
                    if (debugOut != null)
                    {
                        debugOut.WriteLine ("LoadBlock.Build; Stream {0} has samplesToSkip {1}", iChannel, m_DataStreams[iChannel].SamplesToSkip);
                    }
                    AddPacket (iChannel, debugOut);
                    packetAssigned = true;
                    m_StreamBlockMetadataList[iChannel].SamplesToSkip = m_DataStreams[iChannel].SamplesToSkip;
                    // Clear the flag
                    m_DataStreams[iChannel].SamplesToSkip = 0;
                }
                else
                {
                    // Only streams without a carried-over packet decide BlockStartSample; the
                    // strict less-than keeps the lowest stream index on ties.
                    candidateStartSample = m_DataStreams[iChannel].NextStartSample ();
                    if (candidateStartSample < minSampleIndex)
                    {
                        minSampleIndex = candidateStartSample;
                        BlockStartSample = (uint) candidateStartSample;
                        BlockSampleRate = m_DataStreams[iChannel].SampleRate;
                    }
                }
            }
            // The budget also counts packets placed by the carry-over step above. Each pass takes
            // one packet from whichever stream has the earliest next start sample, so streams stay
            // interleaved in time; with next starts of 2048 and 1024, stream 1 goes first.
            while (m_NumOfPackets < m_PacketsPerBlock)
            {
                var earliestPacketIndex = -1;
                var earliestPacketSample = Int32.MaxValue;
                for (var i = 0; i < m_NumStreams; i++)
                {
                    candidateStartSample = m_DataStreams[i].NextStartSample ();
                    if (candidateStartSample < 0)
                    {
                        // Stream is complete
                        m_DataStreams[i].IsComplete = true;
                    }
                    else
                    {
                        if (candidateStartSample < earliestPacketSample)
                        {
                            earliestPacketSample = candidateStartSample;
                            earliestPacketIndex = i;
                        }
                    }
                }
                // No stream has packets left, so the block ends short of its budget.
                if (earliestPacketIndex < 0)
                {
                    break;
                }
                AddPacket (earliestPacketIndex, debugOut);
                packetAssigned = true;
            }

            // Trimming must run before the offsets are set, because it can remove a stream's last
            // packet and change its NumPackets.
            TrimPackets (debugOut);

            // Set all start offsets, as they depend on the others
            uint currentStartOffset = 0;
            // Each stream's packets follow the previous stream's, so each offset is the running
            // total of earlier counts; counts of 3, 2 and 4 give offsets 0, 3 and 5.
            for (var i = 0; i < m_NumStreams; i++)
            {
                var metadata = m_StreamBlockMetadataList[i];
                metadata.StartOffsetPackets = currentStartOffset;
                currentStartOffset += metadata.NumPackets;
            }

            if (packetAssigned)
            {
                for (var i = 0; i < m_NumStreams; i++)
                {
                    if (m_Packets[i].Count == 0)
                    {
                        throw new Exception (String.Format ("Stream with no data: {0}", i));
                    }
                }
            }
            return packetAssigned;
        }

        /// <summary>
        /// Appends the stream's next packet: it records the packet's sample range in the seek
        /// table, bumps the metadata counters, copies the packet bytes and counts the packet
        /// against the block budget. The metadata is updated before NextPacket is called, because
        /// the PS3 metadata reads frame and byte sizes at the stream's current NextPacketIndex.
        /// </summary>
        public void AddPacket (int streamIndex, StreamWriter debugOut)
        {
            var packetSeekEntry = new PacketSeekEntry ();
            packetSeekEntry.StartSampleIndex = (uint) m_DataStreams[streamIndex].NextStartSample ();
            packetSeekEntry.EndSampleIndex = (uint) m_DataStreams[streamIndex].NextEndSample ();
            m_PacketSeekTable[streamIndex].Add (packetSeekEntry);

            if (debugOut != null)
            {
                debugOut.WriteLine ("AddPacket: stream {0} start: {1} end: {2}", streamIndex, packetSeekEntry.StartSampleIndex,
                    packetSeekEntry.EndSampleIndex);
            }

            // For a stream's first packet in the block, the start moves forward by
            // PacketSeekOffset, the skip set when the previous block trimmed this packet. The
            // debug line above shows the value before this shift. Example: start 1000 with offset
            // 501 is stored as 1501.
            if (m_Packets[streamIndex].Count == 0)
            {
                packetSeekEntry.StartSampleIndex += m_DataStreams[streamIndex].PacketSeekOffset;
            }
            m_StreamBlockMetadataList[streamIndex].AddPacket ();
            m_Packets[streamIndex].AddPacket (m_DataStreams[streamIndex].NextPacket ());
            m_NumOfPackets++;
        }

        /// <summary>
        /// Cuts the streams back so that the block ends at one common sample: the earliest
        /// last-packet end among streams not yet complete. A stream running past that cut has its
        /// last packet rewound for the next block. In this block, that packet is either dropped
        /// whole or shortened in samples and, for PS3 and MP3 metadata, also in bytes.
        /// </summary>
        private void TrimPackets (StreamWriter debugOut)
        {
            // Trim any longer streams down to sync with the earliest one
            uint earliestEndTimeSamples = uint.MaxValue;
            var earliestStreamIndex = -1;

            // Completed streams are left out when choosing the cut, though they can still be
            // trimmed below.
            for (var i = 0; i < m_NumStreams; i++)
            {
                if (!m_DataStreams[i].IsComplete)
                {
                    var endTime = m_PacketSeekTable[i].Last ().EndSampleIndex;
                    if (endTime < earliestEndTimeSamples)
                    {
                        earliestEndTimeSamples = endTime;
                        earliestStreamIndex = i;
                    }
                }
            }

            if (debugOut != null)
            {
                debugOut.WriteLine ("TrimPackets; earliest stream: {0} ({1} samples) ", earliestStreamIndex, earliestEndTimeSamples);
            }

            // An index of -1 means every stream is complete, so nothing is trimmed.
            if (earliestStreamIndex != -1)
            {
                for (var i = 0; i < m_NumStreams; i++)
                {
                    // The stream that sets the cut, and any stream with no packets in this block,
                    // are left untouched.
                    if ((i != earliestStreamIndex) && m_Packets[i].Count >= 1)
                    {
                        var extraSamples = m_PacketSeekTable[i].Last ().EndSampleIndex -
                                           earliestEndTimeSamples;
                        // The unsigned difference wraps when the stream ends before the cut, so
                        // the end samples themselves are compared.
                        if (m_PacketSeekTable[i].Last ().EndSampleIndex > earliestEndTimeSamples)
                        {
                            if (m_DataStreams[i].IsComplete && debugOut != null)
                            {
                                debugOut.WriteLine ("TrimPackets; stream {0} was complete; trimming anyway ({1} extra samples)", i, extraSamples);
                            }
                            // Rewinding the cursor makes the next block emit this same packet
                            // again, placed first through the SamplesToSkip path in Build.
                            m_DataStreams[i].NextPacketIndex -= 1;
                            var startSampleIndexForThisPacket = m_PacketSeekTable[i].Last ().StartSampleIndex;
                            if (startSampleIndexForThisPacket > (earliestEndTimeSamples + 1))
                            {
                                throw new Exception (
                                    String.Format ("TrimPackets; stream {0} startSampleIndexForThisPacket {1} but earlierEndTimeSamples {2}", i, startSampleIndexForThisPacket, earliestEndTimeSamples));
                            }
                            // The skip is how many samples of this packet the current block
                            // already covers. Example: a packet spanning 1000 to 2023 with the cut
                            // at 1500 gives 1500 + 1 - 1000 = 501 samples to skip and 2023 - 1500
                            // = 523 extra samples. The check above rejects a packet starting after
                            // cut + 1, where this uint subtraction would go below zero.
                            m_DataStreams[i].SamplesToSkip = earliestEndTimeSamples + 1 - startSampleIndexForThisPacket;

                            if (debugOut != null)
                            {
                                debugOut.WriteLine (String.Format ("TrimPackets; stream {0} extraSamples: {1} samplesToSkip: {2}", i, extraSamples, m_DataStreams[i].SamplesToSkip));
                            }

                            // The same value later moves the seek-entry start of this packet's
                            // copy in the next block (see AddPacket).
                            m_DataStreams[i].PacketSeekOffset = m_DataStreams[i].SamplesToSkip;
                            // A zero skip means the packet starts exactly at cut + 1, so none of
                            // it belongs in this block. Its metadata, seek entry and bytes are
                            // removed together, keeping the three per-stream lists in step.
                            if (m_DataStreams[i].SamplesToSkip == 0)
                            {
                                // this must mean we've removed a whole packet
                                if (debugOut != null)
                                {
                                    debugOut.WriteLine ("TrimPackets; Removing whole packet");
                                }
                                m_StreamBlockMetadataList[i].RemovePacket ();
                                m_PacketSeekTable[i].RemoveAt (m_PacketSeekTable[i].Count - 1);
                                m_Packets[i].RemovePacket (m_Packets[i].Count - 1);
                            }
                            else
                            {
                                // Only PS3 and MP3 metadata get byte-level trimming; for other
                                // formats the packet bytes stay whole and only the sample counts
                                // shrink below.
                                var metadataPS3 = m_StreamBlockMetadataList[i] as StreamBlockMetadataPS3;
                                if (metadataPS3 != null)
                                {
                                    var stream = m_DataStreams[i] as DataStreamPS3;
                                    // Get location in the file of the sample we're looking for
                                    var currentEndByte = stream.GetSampleOffsetBytes (
                                        m_PacketSeekTable[i].Last ().EndSampleIndex + 1);
                                    // Get location of the sample at the end of our new stream
                                    var newEndByte = stream.GetSampleOffsetBytes (
                                        m_PacketSeekTable[i].Last ().EndSampleIndex +
                                        1 - extraSamples);
                                    // How much we need to trim off
                                    var spaceToRemove = currentEndByte - newEndByte;
                                    // The bytes removed span from the sample after the new end to
                                    // the sample after the old end, which in the example above are
                                    // samples 1501 and 2024. NumBytes and the packet data shrink
                                    // by the same amount, so the total keeps matching the bytes
                                    // written.
                                    metadataPS3.NumBytes -= spaceToRemove;
                                    m_Packets[i].TrimLastPacket (spaceToRemove);
                                    if (debugOut != null)
                                    {
                                        debugOut.WriteLine ("TrimPackets; stream {0} Removing {1} bytes from block", i, spaceToRemove);
                                    }
                                }

                                var metadataMP3 = m_StreamBlockMetadataList[i] as StreamBlockMetadataMP3;
                                if (metadataMP3 != null) {
                                    var stream = m_DataStreams[i] as DataStreamMP3;
                                    // Get location in the file of the sample we're looking for
                                    System.Console.WriteLine("Looking for sample index {0} (currentEndByte)", m_PacketSeekTable[i].Last().EndSampleIndex + 1);
                                    var currentEndByte = stream.GetSampleOffsetBytes(m_PacketSeekTable[i].Last().EndSampleIndex + 1);
                                    // Get location of the sample at the end of our new stream
                                    System.Console.WriteLine("Looking for sample index {0} (newEndByte)", m_PacketSeekTable[i].Last().EndSampleIndex + 1 - extraSamples);
                                    var newEndByte = stream.GetSampleOffsetBytes(m_PacketSeekTable[i].Last().EndSampleIndex + 1 - extraSamples);
                                    // How much we need to trim off
                                    var spaceToRemove = currentEndByte - newEndByte;
                                    // Same byte trim as the PS3 branch, using the MP3 stream's
                                    // sample-to-byte offsets.
                                    metadataMP3.NumBytes -= spaceToRemove;
                                    m_Packets[i].TrimLastPacket(spaceToRemove);
                                    if (debugOut != null) {
                                        debugOut.WriteLine("TrimPackets; stream {0} Removing {1} bytes from block", i, spaceToRemove);
                                    }
                                }

                                // For every format the seek entry and the metadata sample count
                                // drop by extraSamples, so this stream now ends exactly at the
                                // cut.
                                m_PacketSeekTable[i].Last ().EndSampleIndex -= extraSamples;
                                m_StreamBlockMetadataList[i].NumSamples -= extraSamples;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes the block in this order: every stream's metadata, every seek table, zero padding
        /// to a packet boundary, each stream's packet data, then zero padding to the block
        /// boundary. The block is assembled in memory first, because it goes through the encrypter
        /// as one buffer. Alignment is measured from bw's current position, so the earlier blocks
        /// must already be written to bw.
        /// </summary>
        public void Serialize (BinaryWriter bw, IEncrypter encrypter, bool doPadBlock = true)
        {
            var memStream = new MemoryStream();
            var bw2 = new BinaryWriter(memStream);

            foreach (var metadata in m_StreamBlockMetadataList)
            {
                metadata.Serialize (bw2, m_Platform);
            }
            foreach (var packetSeekTable in m_PacketSeekTable)
            {
                packetSeekTable.Serialize (bw2, m_Platform);
            }

            // Add alignment
            var positionInBlock = (int) (bw.BaseStream.Position + bw2.BaseStream.Position);
            // Example: with 2048-byte packets, bw at 16384 and 300 header bytes, the position is
            // 16684 and the remainder 300, so 1748 zero bytes are written. A remainder of 0 gives
            // 2048, which the range check skips.
            var bytesUntilNextAlignment = m_StreamingPacketSize - positionInBlock % m_StreamingPacketSize;
            if (bytesUntilNextAlignment > 0 && bytesUntilNextAlignment < m_StreamingPacketSize)
            {
                bw2.Write (new byte[bytesUntilNextAlignment]);
            }

            foreach (var blockPacketDataList in m_Packets)
            {
                // This is the byte total of all the stream's packets in the block, so the 16-byte
                // padding comes after each stream's data as a whole; 4100 bytes get 12 zero bytes.
                var packetBytesInLastSector = blockPacketDataList.ComputeSize ();
                blockPacketDataList.Serialize (bw2);

                // The format states that each packet is 16 byte aligned.
                if (m_Platform == "PS3" || m_CompressionType == "MP3")
                {
                    while (packetBytesInLastSector % 16 != 0)
                    {
                        bw2.Write ((byte) 0);
                        packetBytesInLastSector += 1;
                    }
                }
            }

            positionInBlock = (int) (bw.BaseStream.Position + bw2.BaseStream.Position);
            // The same remainder method, taken against the block size. When doPadBlock is false,
            // as the caller passes for the last block, the block ends at its final data byte.
            bytesUntilNextAlignment = (int) (m_StreamingBlockBytes - positionInBlock % m_StreamingBlockBytes);
            if (bytesUntilNextAlignment > 0 && bytesUntilNextAlignment < m_StreamingBlockBytes)
            {
                // dump zeros in here so we don't crap a stale bank _blockMarker in the next block.
                if (doPadBlock)
                {
                    bw2.Write (new byte[bytesUntilNextAlignment]);
                }
            }

            // no need for end marker, as it's all zeroes unless it's really at the end of the file.
            bw2.Flush ();
            // GetBuffer returns the whole underlying array, which can be longer than what was
            // written, so only the first Position bytes are copied.
            var blockBytes = new byte[memStream.Position];
            var buffMem = memStream.GetBuffer ();
            for (var i = 0; i < memStream.Position; i++)
            {
                blockBytes[i] = buffMem[i];
            }
            bw.Write (encrypter.Encrypt (blockBytes));
        }
    }
}
