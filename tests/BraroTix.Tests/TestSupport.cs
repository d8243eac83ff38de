using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Log;
using Microsoft.Win32;
using Xunit;

namespace BraroTix.Tests
{
    /// <summary>
    /// Every test class joins this collection, so Mono's registry and the advapi32 stand-in are
    /// pointed at one temporary folder before any test opens LocalMachine.
    /// </summary>
    [CollectionDefinition("System")]
    public class SystemCollection : ICollectionFixture<TemporaryRegistry>
    {
    }

    public class TemporaryRegistry
    {
        /// <summary>
        /// Spelled as ApoRegistryMonitor spells it, so that Mono hands both the same values.
        /// </summary>
        public const string SettingsKeyPath = @"SOFTWARE\\Intel\\IntelSstApoSettings\\";

        public TemporaryRegistry()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH",
                Path.Combine(Path.GetTempPath(), "BraroTix.Tests." + Guid.NewGuid()));
        }

        public static void Write(Action<RegistryKey> write)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(SettingsKeyPath))
            {
                write(key);
                key.Flush();
            }
        }

        public static void WriteValues(string literals, int index)
        {
            Write(key =>
            {
                key.SetValue("ApoPresetLiterals", literals);
                key.SetValue("ApoPresetIndex", index);
            });
        }
    }

    public class ListLogger : ILogger
    {
        private readonly List<string> mEntries = new List<string>();

        public void Log(string source, Level level, string entry)
        {
            lock (mEntries)
                mEntries.Add(level + " " + source + " " + entry);
        }

        public bool WaitFor(string line, int msTimeout = 5000)
        {
            for (int ms = 0; ms < msTimeout; ms += 50)
            {
                lock (mEntries)
                    if (mEntries.Contains(line))
                        return true;
                Thread.Sleep(50);
            }
            return false;
        }
    }
}
