/*
 * Checks the registry-backed settings: the stored domain list, and the cache timeout that switches
 * the memory cache on or off.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using Xunit;

namespace Nordalix.Ladi.Tests
{
    public class SettingsTests
    {
        public SettingsTests()
        {
            TestEnvironment.Reset();
        }

        [Fact]
        public void DomainsAreStoredAndReadBackLowercasedWithoutEmptyEntries()
        {
            Global.SetDomainsInRegistry(new List<string> { "Example.LOCAL", "", "other.local" });
            // Example.LOCAL is stored lowercased and the empty entry is dropped.
            Assert.Equal(new List<string> { "example.local", "other.local" }, Global.GetDomainsFromRegistry());

            Global.SetDomainsInRegistry(new List<string>());
            // An empty list is written as an empty string and read back as an empty list.
            Assert.Equal(string.Empty, Registry.GetValue(Global.REG_KEYPATH, Global.REG_VALUE_DOMAINS, null));
            Assert.Empty(Global.GetDomainsFromRegistry());
        }

        [Fact]
        public void CacheTimeoutRefusesNegativeAndZeroTurnsTheCacheOff()
        {
            Assert.Throws<ArgumentOutOfRangeException>(() => Cache.SetTimeoutInRegistry(-1));

            Cache.SetTimeoutInRegistry(120);
            Assert.Equal(120, Cache.Timeout);
            Cache.SetString("key", "value");
            Assert.Equal("value", Cache.GetString("key"));

            Cache.SetTimeoutInRegistry(0);
            // Reset clears the value stored above, so the empty read afterwards shows that the
            // second SetString stored nothing.
            TestEnvironment.Reset();
            Assert.False(Cache.UseCache);
            Cache.SetString("key", "value");
            Assert.Equal(string.Empty, Cache.GetString("key"));
        }
    }
}
