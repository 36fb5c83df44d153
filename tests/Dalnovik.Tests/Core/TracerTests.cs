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

                var lines = File.ReadAllLines(file, Tracer.Encoding).Where(l => l.Contains("TracedAdd") || l.Contains("adding")).ToArray();
                Assert.Equal(3, lines.Length);
                Assert.EndsWith("-> Dalnovik.Tests: TracerTests.TracedAdd (2, 3)", lines[0]);
                Assert.EndsWith("   Dalnovik.Tests: adding 2 and 3", lines[1]);
                Assert.EndsWith("\t<- Dalnovik.Tests: TracerTests.TracedAdd [RETURNS]  (5)", lines[2]);
            }
        }

        [Fact]
        public void FileTracingWritesOnlyTheLevelsThatTheRegistryAllows()
        {
            const string root = @"SOFTWARE\DalnovikTests\Tracer";
            RegistrySettings.Write(RegistryHive.LocalMachine, root, "Debug", (int)LogLevels.Normal, RegistryRedirectionMode.Windows64To64);
            using (var folder = new TestFolder())
            {
                var file = folder.File("trace.log");
                Tracer.InitializeFileTracing(root, file, true);
                try
                {
                    Tracer.Log(LogLevels.Normal, "written at normal");
                    Tracer.Log(LogLevels.Verbose, "left out at verbose");
                }
                finally
                {
                    Tracer.Enabled = false;
                }

                var text = File.ReadAllText(file, Encoding.Unicode);
                Assert.Contains("Dalnovik.Tests: written at normal", text);
                Assert.DoesNotContain("left out at verbose", text);
            }
        }
    }
}
