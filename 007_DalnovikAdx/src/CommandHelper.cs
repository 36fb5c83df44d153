using System;
using System.IO;
using Dalnovik.Diagnostics;
using Dalnovik.IO;

namespace Dalnovik.Adx
{
    /// <summary>
    /// Helpers shared by the commands.
    /// </summary>
    public static class CommandHelper
    {
        /// <summary>
        /// The product key whose "Debug" value turns tracing on (1 or more).
        /// </summary>
        private const string RegistryRoot = @"Software\Dalnovik\Caltafen Adx";

        /// <summary>
        /// Traces the command into its own file in %LOCALAPPDATA%\Dalnovik when the Debug value is
        /// set. Inside the Adx UI the host's trace is kept: the commands trace into the UI's file.
        /// </summary>
        public static void InitializeTracing(string logFileName)
        {
            if (ComputerCommandBase.IsRunningInAdx)
            {
                return;
            }

            string logDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dalnovik");
            if (!Directory.Exists(logDirectory))
            {
                Directory.CreateDirectory(logDirectory);
            }

            int debugLevel = RegistrySettings.ReadInt(Hive.LocalMachine, RegistryRoot, "Debug", 0);
            Tracer.InitializeTracing(debugLevel >= 1, Path.Combine(logDirectory, logFileName));
        }
    }
}
