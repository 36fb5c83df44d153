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
    /// which test.runsettings points at <see cref="Home"/>. Both start empty on every run.
    /// </summary>
    internal static class TestEnvironment
    {
        public const string Home = "/tmp/dalnovik-tests-home";

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Initialize()
        {
            if (Environment.GetEnvironmentVariable("HOME") != Home)
                return;
            if (Directory.Exists(Home))
                Directory.Delete(Home, true);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Home, "machine-registry"));
        }
    }
}
