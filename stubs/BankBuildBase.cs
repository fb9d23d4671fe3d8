// Stand-in for the maker's audAssetBuilderCommon.BankBuildBase, which can't be had here: it reads
// the command line that audStreamBuilder takes and runs the build.
using System;
using System.Collections.Generic;
using System.IO;

namespace audAssetBuilderCommon
{
    public abstract class BankBuildBase
    {
        private static readonly string[] ValueOptions =
            { "-input", "-output", "-name", "-platform", "-projectSettings", "-blockSize", "-encryptionKey" };

        protected BankBuildBase (string[] args)
        {
            var values = new Dictionary<string, string> ();
            for (var i = 0; i < args.Length; i++)
            {
                if (args[i] == "-debug")
                {
                    EnableDebug = true;
                }
                else if (Array.IndexOf (ValueOptions, args[i]) >= 0 && i + 1 < args.Length)
                {
                    values[args[i]] = args[++i];
                }
                else
                {
                    throw new ArgumentException ("Unknown option or missing value: " + args[i]);
                }
            }
            foreach (var option in ValueOptions)
            {
                if (option != "-encryptionKey" && !values.ContainsKey (option))
                {
                    throw new ArgumentException ("Missing option " + option);
                }
            }
            InputDirectory = values["-input"];
            OutputDirectory = values["-output"].TrimEnd (Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            Name = values["-name"];
            Platform = values["-platform"];
            ProjectSettingsPath = values["-projectSettings"];
            StreamingBlockBytes = uint.Parse (values["-blockSize"]);
            values.TryGetValue ("-encryptionKey", out var encryptionKey);
            EncryptionKey = encryptionKey;
        }

        public string InputDirectory { get; private set; }
        public string OutputDirectory { get; private set; }
        public string Name { get; private set; }
        public string Platform { get; private set; }
        public string ProjectSettingsPath { get; private set; }
        public uint StreamingBlockBytes { get; private set; }
        public string EncryptionKey { get; private set; }
        public bool EnableDebug { get; private set; }

        public abstract void Run ();

        public void Execute ()
        {
            Directory.CreateDirectory (OutputDirectory);
            Run ();
        }
    }
}
