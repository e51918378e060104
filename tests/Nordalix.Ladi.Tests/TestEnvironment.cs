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
    /// first reads them, gives the SQL connection's Windows sign-in its credentials, joins this machine to example.local of the sample directory, and empties
    /// the library's memory cache between tests.
    /// </summary>
    internal static class TestEnvironment
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "ladi-tests-" + Process.GetCurrentProcess().Id);

        static TestEnvironment()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            Environment.SetEnvironmentVariable("ProgramData", Path.Combine(Root, "ProgramData"));
            Environment.SetEnvironmentVariable("LADI_DIRECTORY", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "directory.ldif"));
            Environment.SetEnvironmentVariable("NTLM_USER_FILE", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ntlm-credentials"));
        }

        public const string ExampleSid = "S-1-5-21-1004336348-1177238915-682003330";
        public const string OtherSid = "S-1-5-21-2222222222-3333333333-1444444444";
        public const string LocalSid = "S-1-5-21-3000000001-3000000002-3000000003";

        public static string LogFile
        {
            get { return Path.Combine(Root, "ProgramData", "Nordalix", "ladi.log"); }
        }

        public static void Reset(params string[] domains)
        {
            Environment.SetEnvironmentVariable("USERDNSDOMAIN", "example.local");
            Global.SetDomainsInRegistry(domains.ToList());
            foreach (string key in MemoryCache.Default.Select(entry => entry.Key).ToList())
            {
                MemoryCache.Default.Remove(key);
            }
        }
    }
}
