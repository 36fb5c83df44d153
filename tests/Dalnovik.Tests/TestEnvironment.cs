using System;
using System.IO;

namespace System.Runtime.CompilerServices
{
    /// <summary>Lets the C# compiler emit a module initializer on net48.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace Dalnovik.Tests
{
    /// <summary>
    /// Runs when the test assembly loads, before any test touches the registry: Mono keeps the
    /// registry in files, the machine hive under MONO_REGISTRY_PATH and the user hive under HOME,
    /// which the test run points at bin/test-home (see the test project, which empties it when it
    /// builds). Each test process gets a machine hive of its own there.
    /// </summary>
    internal static class TestEnvironment
    {
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Initialize()
        {
            var home = Environment.GetEnvironmentVariable("HOME");
            if (home == null || !home.EndsWith("/bin/test-home"))
                return;
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(home, "machine-registry-" + System.Diagnostics.Process.GetCurrentProcess().Id));
        }
    }
}
