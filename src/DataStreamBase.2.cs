using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using rage;
using audAssetBuilderCommon;
using audAssetBuilderProperties;

namespace audStreamBuilder
{
    /// <summary>
    /// One input stream split into fixed-size packets. NextPacketIndex is the read cursor, which
    /// LoadBlock advances and rewinds as blocks are built and trimmed.
    /// </summary>
    public abstract class DataStreamBase
    {
        protected int m_StreamingPacketSize;
        protected List<byte[]> m_bytes;
        protected uint m_startMs;
        protected uint m_lengthMs;
        protected WaveProperties m_WaveFileProperties;

        // This is the index of the packet being built for the current block
        public uint BlockPacketIndex;
        // This is the index of the packet that will be used next in the current block.
        public uint NextPacketIndex;
        // This is the index of the packet being built right now.
        public uint PacketIndex;

        public DataStreamBase (string filename, WaveProperties waveProperties, int streamingPacketSize)
        {
            m_WaveFileProperties = waveProperties;
            NameHash = m_WaveFileProperties.BuiltAsset.HashCode;
            m_StreamingPacketSize = streamingPacketSize;

            // Use seek table to get better accuracy over _lengthMs; seek tables store end times in ms for each packet.
            m_lengthMs = (waveProperties.BuiltAsset.SeekTableTimes[waveProperties.BuiltAsset.SeekTableTimes.Length - 1]);
            Console.WriteLine ("Using seek table value for lengthMs: {0}", m_lengthMs);

            m_startMs = 0;

            m_bytes = new List<byte[]> ();
            using (var fs = new FileStream (filename, FileMode.Open, FileAccess.Read))
            {
                using (var br = new BinaryReader (fs))
                {
                    // Read in all the packets
                    var byteCount = br.BaseStream.Length - br.BaseStream.Position;
                    // The file is split into packets of StreamingPacketSize bytes; only the final
                    // packet can be shorter.
                    while (byteCount > 0)
                    {
                        if ((byteCount) < m_StreamingPacketSize)
                        {
                            m_bytes.Add (br.ReadBytes ((int)(byteCount)));
                        }
                        else
                        {
                            m_bytes.Add (br.ReadBytes (m_StreamingPacketSize));
                        }
                        byteCount = br.BaseStream.Length - br.BaseStream.Position;
                    }
                }
            }

            // Look for loop markers, and assign a loop point to this stream.
            var loopBeginMs = (m_WaveFileProperties.BuiltAsset.LoopMarkers.Length == 2)
                ? (((((uint) m_WaveFileProperties.BuiltAsset.LoopMarkers[0])*1000u)/
                    (uint) m_WaveFileProperties.BuiltAsset.SampleRate))
                : ((m_lengthMs*2));
            // StreamingBlockBytes and SampleRate are still 0 when this runs in the base
            // constructor unless a derived initialiser sets them first, so the threshold and the
            // sample value depend on that order.
            if (loopBeginMs < (StreamingBlockBytes*9L/(10L*WaveProperties.kStreamingByteRate)))
            {
                LoopBegin = (int) (loopBeginMs*SampleRate/1000u);
            }
            else
            {
                LoopBegin = -1;
            }
        }

        public uint StartMs
        {
            get { return m_startMs; }
        }

        public uint LengthMs
        {
            get { return m_lengthMs; }
        }

        public uint LengthInSamples
        {
            get { return LengthMs*SampleRate/1000; }
        }

        public int LoopBegin { get; set; }

        // The song name hash value.
        public uint NameHash { get; set; }

        // Head room value used when mixing with other streams.
        public int HeadRoom { get; set; }

        // Bitsperchannel | Bitsperchannel | Channels... | 1 byte each.
        public byte[] Format { get; set; }

        // Sample rate...
        public uint SampleRate { get; set; }

        // after a trim, need to push stream start to meet existing packet boundary
        public uint PacketSeekOffset { get; set; }

        // Used to move start of stream on without actually advancing packet index
        public uint SamplesToSkip { get; set; }

        public uint StreamingBlockBytes { get; set; }

        public bool IsComplete { get; set; }

        // Returns the start sample index of the next packet.
        public virtual int NextStartSample ()
        {
            // Sample positions assume each packet covers StreamingPacketSize minus
            // kSamplesPerPacketToIgnore samples. -1 means past the end.
            int time = ((int)NextPacketIndex)*(m_StreamingPacketSize - WaveProperties.kSamplesPerPacketToIgnore);
            if (time >= (LengthMs*SampleRate/1000))
            { 
                return -1;
            }

            return time - (int)PacketSeekOffset;
        }

        // Returns the end sample index of the next packet.
        public virtual int NextEndSample ()
        {
            // Ends at the next packet's start, the same sample as the next start rather than one
            // before it; TrimPackets adds 1 to compute skips.
            int time = ((int)NextPacketIndex+1)*(m_StreamingPacketSize - WaveProperties.kSamplesPerPacketToIgnore);
            if (time >= (LengthMs*SampleRate/1000))
            { 
                return -1;
            }

            return time - (int)PacketSeekOffset;
        }

        // Returns the byte data for the next packet.
        public IEnumerable<byte> NextPacket ()
        {
            // Throws if NextPacketIndex is past the last packet read from the file.
            var bytes = m_bytes[(int) NextPacketIndex];
            NextPacketIndex++;
            BlockPacketIndex++;
            return bytes;
        }

        public virtual uint GetPacketSizeBytes (uint index)
        {
            return (uint) m_StreamingPacketSize;
        }

        /// <summary>
        /// Only PS3 is handled; any other tag throws NotSupportedException.
        /// </summary>
        public static DataStreamBase CreateDataStream (string inputFileNameAndPath, WaveProperties waveProperties, int streamingPacketSize, string platformTag)
        {
            switch (platformTag.ToUpper ())
            {
                case "PS3":
                    return new DataStreamPS3 (inputFileNameAndPath, waveProperties, streamingPacketSize, platformTag);
                default:
                    throw new NotSupportedException ();
            }
        }
    }
}
