/*
 * Checks the text the static Tracer writes to a file for a traced call: an entrance line with the
 * arguments, a message line, and an exit line with the return value, each prefixed by the calling
 * assembly's name. Tracing is started with InitializeTracing, or with InitializeFileTracing, which
 * takes its level from a registry Debug value. It is switched off in a finally block so later
 * tests write nothing to the file. The Tracer collection keeps these tests from running in
 * parallel over the shared static state.
 */
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Dalnovik.Diagnostics;
using Dalnovik.IO;
using Microsoft.Win32;
using Xunit;

namespace Dalnovik.Tests.Core
{
    [Collection("Tracer")]
    public class TracerTests
    {
        /// <summary>
        /// NoInlining keeps TracedAdd as its own stack frame; the expected lines name it although
        /// no method name is passed to the Tracer.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int TracedAdd(int a, int b)
        {
            Tracer.LogEntrance(a, b);
            Tracer.Log("adding {0} and {1}", a, b);
            Tracer.LogExit(a + b);
            return a + b;
        }

        [Fact]
        public void WritesEntranceLogAndExitLinesOfATracedCall()
        {
            using (var folder = new TestFolder())
            {
                var file = folder.File("trace.log");
                Tracer.InitializeTracing(true, file, true);
                try
                {
                    TracedAdd(2, 3);
                }
                finally
                {
                    Tracer.Enabled = false;
                }

                // Only lines about TracedAdd are kept, since the file may hold other lines; they
                // are read with the Tracer's own encoding.
                var lines = File.ReadAllLines(file, Tracer.Encoding).Where(l => l.Contains("TracedAdd") || l.Contains("adding")).ToArray();
                Assert.Equal(3, lines.Length);
                Assert.EndsWith("-> Dalnovik.Tests: TracerTests.TracedAdd (2, 3)", lines[0]);
                Assert.EndsWith("   Dalnovik.Tests: adding 2 and 3", lines[1]);
                Assert.EndsWith("\t<- Dalnovik.Tests: TracerTests.TracedAdd [RETURNS]  (5)", lines[2]);
            }
        }

        [Theory]
        [InlineData(LogLevels.Normal)]
        [InlineData(LogLevels.Off)]
        public void FileTracingWritesOnlyTheLevelsThatTheRegistryAllows(LogLevels level)
        {
            const string root = @"SOFTWARE\DalnovikTests\Tracer";
            // With Normal, the Normal message and the entrance line are written; with Off, neither
            // is; the Verbose message is written at neither level.
            RegistrySettings.Write(RegistryHive.LocalMachine, root, "Debug", (int)level, RegistryRedirectionMode.Windows64To64);
            using (var folder = new TestFolder())
            {
                var file = folder.File("trace.log");
                Tracer.InitializeFileTracing(root, file, true);
                try
                {
                    TracedAdd(2, 3);
                    Tracer.Log(LogLevels.Normal, "written at normal");
                    Tracer.Log(LogLevels.Verbose, "left out at verbose");
                }
                finally
                {
                    Tracer.Enabled = false;
                }

                // With logging off the file may never be created, which is treated as empty text.
                var text = File.Exists(file) ? File.ReadAllText(file, Encoding.Unicode) : "";
                Assert.Equal(level == LogLevels.Normal, text.Contains("Dalnovik.Tests: written at normal"));
                Assert.Equal(level == LogLevels.Normal, text.Contains("TracerTests.TracedAdd (2, 3)"));
                Assert.DoesNotContain("left out at verbose", text);
            }
        }
    }
}
