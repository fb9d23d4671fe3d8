/*
 * Runs one stream build from the command-line arguments. On success the exit code is 0. On any
 * exception the exception is written to standard error and to the event log under the "Audio
 * Build" source, and the exit code is -1.
 */
using System;
using System.Diagnostics;
using audAssetBuilderCommon;
using audAssetBuilderProperties;
using rage;
using rage.ToolLib.Encryption;

namespace audStreamBuilder
{
    class Program
    {
        static void Main (string[] args)
        {
            try
            {
                var builder = new StreamBuilder (args);
                builder.Execute ();
                Environment.ExitCode = 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine (ex.ToString ());
                EventLog.WriteEntry ("Audio Build", ex.ToString ());
                Environment.ExitCode = -1;
                return;
            }
        }
    }
}
