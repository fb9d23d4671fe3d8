/*
 * Builds one streamed audio bank from a directory of encoded .DATA files and their sibling .XML
 * wave properties. Each file becomes a DataStream subclass picked by the platform encoder and, for
 * PCM, by the wave's compression type, and all streams must match the first in length and sample
 * rate. LoadBlocks are then built one after another over the same stream objects until one gets no
 * packets. The blocks are encrypted into a .DATA file, their start samples go into a .SEEKTABLE
 * and the stream layout into a .STREAMFORMAT file, and the wave properties are saved again beside
 * them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using audAssetBuilderCommon;
using audAssetBuilderProperties;
using rage;
using rage.ToolLib.Encryption;

namespace audStreamBuilder
{
    public class StreamBuilder : BankBuildBase
    {
        public StreamBuilder (string[] args) : base(args)
        {
        }

        public override void Run ()
        {
            // Debug tracing is created only when EnableDebug is set; every later debug write
            // checks for null.
            StreamWriter  debugOut = EnableDebug ? new StreamWriter  ("c:\\streambuilder.txt") : null;
            var projectSettings    = new audProjectSettings (ProjectSettingsPath);
            projectSettings.SetCurrentPlatformByTag (Platform);
            var streams    = new List<DataStreamBase> ();
            var waveFiles  = new List<WaveProperties> ();
            DirectoryInfo inputFiles = new DirectoryInfo (InputDirectory);
            // FailBuildAtStage takes the form tool,directory. The build aborts on purpose when the
            // tool is this one and the input folder's name matches, so "audStreamBuilder,MUSIC"
            // fails only for an input directory named MUSIC.
            if (projectSettings.FailBuildAtStage != null)
            {
                string [] toolAndDirectory = projectSettings.FailBuildAtStage.Split (',');
                if (toolAndDirectory[0] == "audStreamBuilder" && inputFiles.Name == toolAndDirectory[1])
                {
                    throw new Exception ("Failing on command - " + projectSettings.FailBuildAtStage);
                }
            }
            var encoder = projectSettings.GetCurrentPlatform ().Encoder;
            foreach (var file in inputFiles.GetFiles ())
            {
                // The comparison ignores case, so .data and .Data files are picked up too.
                if (string.Compare (file.Extension, ".DATA", true) == 0)
                {
                    // Each .DATA file needs a sibling .XML with its wave metadata, found by
                    // swapping the extension of the data path.
                    var waveFile = new WaveProperties (Path.ChangeExtension (file.FullName, ".XML"));
                    waveFiles.Add (waveFile);
                    // The PS3 and XMA encoders fix the stream type; only PCMENCODER looks at each
                    // wave's compression setting.
                    if (encoder == "PS3ENCODER")
                    {
                        streams.Add (
                            new DataStreamPS3 (
                                file.FullName,
                                waveFile,
                                projectSettings.GetCurrentPlatform ().StreamingPacketBytes, projectSettings.GetCurrentPlatform ().PlatformTag));
                    }
                    else if (encoder == "XMAENCODER")
                    {
                        streams.Add (
                            new DataStreamXenon (
                                file.FullName,
                                waveFile,
                                projectSettings.GetCurrentPlatform ().StreamingPacketBytes, projectSettings.GetCurrentPlatform ().PlatformTag));
                    }
                    else if (encoder == "PCMENCODER")
                    {
                        // A Compression value of 1 selects ADPCM whatever CompressionType says.
                        // Types matching none of the names below fall through to DataStreamPC.
                        if (waveFile.BuiltAsset.Compression == 1 ||
                            waveFile.BuiltAsset.CompressionType.Equals ("ADPCM", StringComparison.OrdinalIgnoreCase))
                        {
                            streams.Add (
                                new DataStreamADPCM (
                                    file.FullName,
                                    waveFile,
                                    projectSettings.GetCurrentPlatform ()
                                        .StreamingPacketBytes,
                                    projectSettings.GetCurrentPlatform ()
                                        .PlatformTag));
                        }
                        else if (waveFile.BuiltAsset.CompressionType.Equals ("ATRAC9", StringComparison.OrdinalIgnoreCase))
                        {
                            streams.Add (
                                new DataStreamATRAC9 (
                                    file.FullName,
                                    waveFile,
                                    projectSettings.GetCurrentPlatform ().StreamingPacketBytes));
                        }
                        else if (waveFile.BuiltAsset.CompressionType.Equals ("MP3", StringComparison.OrdinalIgnoreCase))
                        {
                            streams.Add (
                                new DataStreamMP3 (
                                    file.FullName,
                                    waveFile,
                                    projectSettings.GetCurrentPlatform ().StreamingPacketBytes,
                                    projectSettings.GetCurrentPlatform ().PlatformTag));
                        }
                        else if (waveFile.BuiltAsset.CompressionType.Equals ("XMA2", StringComparison.OrdinalIgnoreCase))
                        {
                            streams.Add (
                                new DataStreamXMA2 (
                                    file.FullName,
                                    waveFile,
                                    projectSettings.GetCurrentPlatform ().StreamingPacketBytes, projectSettings.GetCurrentPlatform ().PlatformTag));
                        }
                        else
                        {
                            streams.Add (
                                new DataStreamPC (
                                    file.FullName,
                                    waveFile,
                                    projectSettings.GetCurrentPlatform ().StreamingPacketBytes));
                        }
                    }
                }
            }
            // Blocks interleave the streams sample for sample, so every stream must share the
            // first one's length and rate; an empty list skips the check.
            if (streams.Count > 0)
            {
                var expectedNumSamples = streams[0].LengthInSamples;
                var expectedSampleRate = streams[0].SampleRate;
                foreach (var stream in streams)
                {
                    if (expectedNumSamples != stream.LengthInSamples)
                    {
                        throw new Exception (string.Format ("Mismatched stream lengths: {0} / {1}",
                            expectedNumSamples,
                            stream.LengthInSamples));
                    }
                    if (expectedSampleRate != stream.SampleRate)
                    {
                        throw new Exception (string.Format ("Mismatched stream sample rates: {0} / {1}",
                            expectedSampleRate,
                            stream.SampleRate));
                    }
                }
            }
            var loadBlocks     = new List<LoadBlock> ();
            var blockSeekTable = new List<uint> ();
            var moreBlocks = true;

            {
                int numblocks = 0;
                // Each new LoadBlock picks up the shared streams where the previous one stopped.
                // The loop ends when Build returns false, and that empty block is discarded.
                while (moreBlocks)
                {
                    var lb = new LoadBlock (StreamingBlockBytes,
                        projectSettings.GetCurrentPlatform ().StreamingPacketBytes,
                        streams,
                        Platform,
                        waveFiles.Count > 0 ? waveFiles[0].BuiltAsset.CompressionType : null);
                    if (lb.Build (debugOut))
                    {
                        loadBlocks.Add (lb);
                        if (debugOut != null)
                        {
                            debugOut.WriteLine ("block {0} start sample {1}", numblocks++, lb.BlockStartSample);
                        }
                        // The seek table gets one start sample per kept block, in the same order
                        // as the blocks in the .DATA file.
                        blockSeekTable.Add (lb.BlockStartSample);
                    }
                    else
                    {
                        moreBlocks = false;
                    }
                }

                string trueStreamEncryptionKey = null;
                // A key given to the builder overrides the platform key from the project settings.
                if (EncryptionKey == null)
                {
                    trueStreamEncryptionKey = projectSettings.GetCurrentPlatform ().EncryptionKey;
                }
                else
                {
                    trueStreamEncryptionKey = EncryptionKey;

                    Console.WriteLine ("StreamBuilder using custom encryption key");
                }

                var encrypter = EncrypterFactory.Create (trueStreamEncryptionKey);

                {
                    using (var fs = new FileStream (OutputDirectory + Name + ".DATA", FileMode.Create, FileAccess.Write))
                    {
                        using (var bw = new BinaryWriter (fs))
                        {
                            for (int i = 0; i < loadBlocks.Count; i++)
                            {
                                // Every block except the last is padded out to
                                // StreamingBlockBytes; the last block stops at its data.
                                var doPadBlock = (i != loadBlocks.Count - 1);
                                loadBlocks[i].Serialize (bw, encrypter, doPadBlock);
                            }
                        }
                    }

                    using (var fs = new FileStream (OutputDirectory + Name + ".SEEKTABLE", FileMode.Create, FileAccess.Write))
                    {
                        using (var bw = new BinaryWriter (fs))
                        {
                            // Each block start is written as a uint in the platform's byte order.
                            foreach (var entry in blockSeekTable)
                            {
                                bw.Write (PlatformSpecific.FixEndian (entry, Platform));
                            }
                        }
                    }

                    using (var fs = new FileStream (OutputDirectory + Name + ".STREAMFORMAT", FileMode.Create, FileAccess.Write))
                    {
                        using (var bw = new BinaryWriter (fs))
                        {
                            // The header holds the block count, the block size and the stream
                            // count, followed by one record per stream in the same order as the
                            // blocks' metadata.
                            bw.Write (PlatformSpecific.FixEndian ((uint) loadBlocks.Count, Platform));
                            bw.Write (PlatformSpecific.FixEndian (StreamingBlockBytes, Platform));
                            bw.Write (PlatformSpecific.FixEndian ((uint) streams.Count, Platform));
                            foreach (var stream in streams)
                            {
                                bw.Write (PlatformSpecific.FixEndian (stream.NameHash, Platform));
                                bw.Write (PlatformSpecific.FixEndian (stream.LengthInSamples, Platform));
                                bw.Write (PlatformSpecific.FixEndian (stream.HeadRoom, Platform));
                                bw.Write (PlatformSpecific.FixEndian (stream.SampleRate, Platform));
                                // Format and LoopBegin are written as they are, without FixEndian.
                                bw.Write (stream.Format);
                                // seems like ps3 and mp3 need 16 bytes for alignment on the stream.
                                if (Platform == "PS3" || waveFiles[0].BuiltAsset.CompressionType.Equals ("MP3", StringComparison.OrdinalIgnoreCase)) {
	                                // The 16 here matches the 16-byte padding that
	                                // LoadBlock.Serialize adds after each stream's packet data for
	                                // PS3 or MP3 banks.
	                                bw.Write ((byte) 16);
                                } else {
                                    bw.Write((byte)0);
                                }
                                bw.Write (stream.LoopBegin);
                            }
                        }
                    }
                    // Wave properties are saved into the output directory under the built asset
                    // name, upper-cased with .WAV replaced by .XML, so intro.wav becomes
                    // INTRO.XML.
                    foreach (var wav in waveFiles)
                    {
                        wav.Save (
                            OutputDirectory +
                            wav.BuiltAsset.Name.ToUpper ().Replace (".WAV", ".XML"),
                            false);
                    }
                    // The debug file is closed only after every output file has been written.
                    if (debugOut != null)
                    {
                        debugOut.Close ();
                    }
                }
            }
        }
    }
}
