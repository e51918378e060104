/*
 * Stores strings in the process-wide MemoryCache for a number of seconds that is configurable. The
 * lifetime comes from the registry and is itself cached for 60 seconds. A lifetime of zero or less
 * turns caching off, and then GetString always misses. GetString and SetString read Timeout on
 * every call through UseCache.
 */
using System;
using System.Runtime.Caching;
using Microsoft.Win32;

namespace Nordalix.Ladi
{
    public class Cache
    {
        private const int DefaultTimeout = 300;
        private const bool DefaultUseCache = true;

        public static string GetString(string Identifier)
        {
            // A disabled cache and a missing entry both return an empty string, so callers cannot
            // tell them apart from an empty cached value.
            string result = string.Empty;
            if (UseCache)
            {
                ObjectCache memoryCache = MemoryCache.Default;
                object value = memoryCache[Identifier];
                if (value != null)
                {
                    result = value.ToString();
                }
            }
            return result;
        }

        public static void SetString(string Identifier, string Value)
        {
            if (UseCache)
            {
                ObjectCache memoryCache = MemoryCache.Default;
                // The expiry is absolute, so an entry lasts Timeout seconds from when it was
                // stored, however often it is read.
                memoryCache.Set(Identifier, Value, DateTime.Now.AddSeconds(Timeout));
            }
        }

        public static void SetTimeoutInRegistry(int timeout)
        {
            if (timeout < 0)
            {
                throw new ArgumentOutOfRangeException("timeout");
            }
            // This writes only the registry value. Because the cached copy of the timeout lives
            // for up to 60 seconds, the new value may not take effect until that entry expires.
            Registry.SetValue(Global.REG_KEYPATH, Global.REG_VALUE_TIMEOUT, timeout, RegistryValueKind.DWord);
        }

        /// <summary>
        /// Gets the cache timeout in seconds. Zero means that the cache is disabled
        /// </summary>
        public static int Timeout
        {
            get
            {
                int result = DefaultTimeout;
                ObjectCache memoryCache = MemoryCache.Default;

                if (memoryCache[Global.CACHE_TIMEOUT] != null)
                {
                    try
                    {
                        // A value that cannot be converted keeps the 300-second default.
                        result = Convert.ToInt32(memoryCache[Global.CACHE_TIMEOUT]);
                    }
                    catch
                    { }
                }
                else
                {
                    string keyName = Global.REG_KEYPATH;
                    string valueName = Global.REG_VALUE_TIMEOUT;
                    // Registry.GetValue returns the default when the value is missing but null
                    // when the key is missing, so the ?? covers the missing-key case.
                    object value = Registry.GetValue(keyName, valueName, DefaultTimeout) ?? DefaultTimeout;
                    try
                    {
                        result = Convert.ToInt32(value);
                    }
                    catch
                    { }
                    memoryCache.Set(Global.CACHE_TIMEOUT, result, DateTime.Now.AddSeconds(60));
                }
                return result;
            }
        }

        public static bool UseCache
        {
            get { return (Timeout > 0); }
        }
    }
}
