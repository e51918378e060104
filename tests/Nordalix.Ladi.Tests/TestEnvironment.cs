using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Caching;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Nordalix.Ladi.Tests
{
    /// <summary>
    /// Points the registry and the log at a folder of the test run's own, before the library
    /// first reads them, and empties the library's memory cache between tests.
    /// </summary>
    internal static class TestEnvironment
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "ladi-tests-" + Process.GetCurrentProcess().Id);

        static TestEnvironment()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            Environment.SetEnvironmentVariable("ProgramData", Path.Combine(Root, "ProgramData"));
        }

        public static string LogFile
        {
            get { return Path.Combine(Root, "ProgramData", "Nordalix", "ladi.log"); }
        }

        public static void Reset()
        {
            foreach (string key in MemoryCache.Default.Select(entry => entry.Key).ToList())
            {
                MemoryCache.Default.Remove(key);
            }
        }
    }
}
