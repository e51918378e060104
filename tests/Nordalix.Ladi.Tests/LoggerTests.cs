/*
 * Checks that the debug level read from the registry gates logging: level 2 writes debug lines,
 * level 1 writes errors but not debug lines, and level 0 drops the error as well.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace Nordalix.Ladi.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void RegistryDebugLevelDecidesWhatReachesTheLogFile()
        {
            TestEnvironment.Reset();
            // A fresh marker keeps lines from earlier runs in the shared log from satisfying the
            // checks.
            string marker = Guid.NewGuid().ToString("N");

            Registry.SetValue(Global.REG_KEYPATH, Global.REG_VALUE_DEBUG, 2);
            Logger.LogDebug("debug at 2 " + marker);
            Registry.SetValue(Global.REG_KEYPATH, Global.REG_VALUE_DEBUG, 1);
            Logger.LogDebug("debug at 1 " + marker);
            Logger.LogError("error at 1 " + marker);
            Registry.SetValue(Global.REG_KEYPATH, Global.REG_VALUE_DEBUG, 0);
            Logger.LogError("error at 0 " + marker);

            string log;
            // Shared read-write access lets the file be read while it may still be open for
            // writing.
            using (var stream = new FileStream(TestEnvironment.LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                log = new StreamReader(stream).ReadToEnd();
            }
            Assert.Contains("debug at 2 " + marker, log);
            Assert.DoesNotContain("debug at 1 " + marker, log);
            Assert.Contains("error at 1 " + marker, log);
            Assert.DoesNotContain("error at 0 " + marker, log);
        }
    }
}
