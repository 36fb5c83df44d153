/*
 * Switches the shared file tracer between a general log and per-product logs under the user's
 * local application data folder. InitializeGeneralTracing must run first, because the other two
 * methods change the path on the config it creates.
 */
using System.IO;
using Dalnovik.Diagnostics;

namespace Dalnovik.SetupAssistant
{
	public static class TracerExtensions
	{
		static FileWriterConfig _fileTracerConfig;
		public static string TraceDirectoryPath
		{
			get
			{
				return System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData) + @"\Dalnovik";
			}
		}

		private static string GeneralTracingFilePath
		{
			get
			{
				return Path.Combine(TraceDirectoryPath, $"SetupAssistant.log");
			}
		}

		public static void InitializeGeneralTracing(int logLevel)
		{
			_fileTracerConfig = new FileWriterConfig(GeneralTracingFilePath, true);
			Tracer.InitializeFileTracing(logLevel, _fileTracerConfig);
		}

		public static void StartProductTracing(string productName)
		{
			// Changes the path on the same config object the tracer was given, so later output
			// goes to the product's log.
			_fileTracerConfig.FilePath = Path.Combine(TraceDirectoryPath, $"SetupAssistant_{productName}.log");
		}

		public static void RevertToGeneralTracing()
		{
			_fileTracerConfig.FilePath = GeneralTracingFilePath;
		}
	}
}
