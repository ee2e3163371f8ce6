using System;
using System.IO;
using Crestron.SimplSharp;
using SOLNOTEC.License;
using Xunit;

// The debug tests swap the console and write the processor's switch file, which all tests share.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SOLNOTEC.Tests
{
    public class LicenseTests
    {
        static readonly string switchFile = Path.Combine(Path.DirectorySeparatorChar + "SOLNOTEC", "switch.txt");

        [Fact]
        public void VersionIsTheProcessorsOwn()
        {
            Version v = typeof(CrestronConsole).Assembly.GetName().Version;

            Assert.Equal(v.ToString(3), SOLNOTECHomeVersion.version());
            Assert.True(SOLNOTECHomeVersion.atLeast(v.Major, v.Minor));
            Assert.False(SOLNOTECHomeVersion.atLeast(v.Major + 1, 0));
        }

        static string withConsole(Action action)
        {
            TextWriter old = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(old);
            }
            return output.ToString();
        }

        [Fact]
        public void SwitchFileTurnsDebugOn()
        {
            string name = typeof(LicenseTests).Assembly.GetName().Name;
            Directory.CreateDirectory(Path.GetDirectoryName(switchFile));
            File.WriteAllText(switchFile, "  " + name + "  \n");
            try
            {
                bool? changed = null;
                using (SOLNOTECDebugSwitch debug = new SOLNOTECDebugSwitch(typeof(LicenseTests).Assembly, "Module", false) { onChanged = on => changed = on })
                {
                    string output = withConsole(debug.Start);

                    Assert.True(debug.isOn);
                    Assert.True(changed);
                    Assert.Contains("Module " + debug.driverVersion + " debug: ON", output);
                }
            }
            finally
            {
                File.Delete(switchFile);
            }
        }

        [Fact]
        public void AlsoOnTurnsDebugOnAndLogReachesTheConsole()
        {
            Assert.False(File.Exists(switchFile));
            using (SOLNOTECDebugSwitch debug = new SOLNOTECDebugSwitch(typeof(LicenseTests).Assembly, "Module", false) { alsoOn = () => true })
            {
                Assert.Equal(string.Empty, withConsole(() => debug.Log("before")));

                withConsole(debug.Start);
                string output = withConsole(() => debug.Log("after"));

                Assert.True(debug.isOn);
                Assert.Equal("Module after", output.Trim());
            }
        }
    }
}
