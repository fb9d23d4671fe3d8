/*
 * Builds the data stream for a platform tag, matching the tag regardless of case. Only "PS3"
 * yields a stream, a DataStreamPS3; any other tag raises NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using rage;
using audAssetBuilderCommon;
using audAssetBuilderProperties;

namespace audStreamBuilder
{
    public abstract partial class DataStreamBase
    {
        public static DataStreamBase CreateDataStream (string inputFileNameAndPath, WaveProperties waveProperties, int streamingPacketSize, string platformTag)
        {
            // Because of ToUpper, "ps3" and "Ps3" select the PS3 stream as well.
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
