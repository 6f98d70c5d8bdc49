/*
 * Checks WMITest.Program.GetComputerID with throwaway shell scripts passed as the key tool. A
 * well-formed key ID line gives S plus that ID. A malformed ID or a failing tool gives an ID
 * starting with H, taken from the machine GUID in the registry.
 */
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    public class ComputerIdTests
    {
        private const string Key = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion";

        /// <summary>
        /// Writes the script under a shebang line and waits for chmod to finish, so the returned
        /// path can be run as soon as it is handed over.
        /// </summary>
        private static string Tool(string script)
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "#!/bin/sh\n" + script + "\n");
            Process.Start("chmod", "+x " + file).WaitForExit();

            return file;
        }

        [Fact]
        public void KeyReportedByTheToolIsTakenWithPrefixS()
        {
            Assert.Equal("SX", WMITest.Program.GetComputerID(Tool("echo 'Hardware Key ID: X'")));
            Assert.StartsWith("H", WMITest.Program.GetComputerID(Tool("echo 'Hardware Key ID: X:Y'")));

            // More output than a pipe holds before the key.
            Task<string> longOutput = Task.Run(() => WMITest.Program.GetComputerID(Tool("yes | head -n 50000; echo 'Hardware Key ID: X'")));
            // The wait is capped at 30 seconds because the output is larger than a pipe's buffer,
            // so a tool whose output is only read after it exits would stall the test.
            Assert.True(longOutput.Wait(30000));
            Assert.Equal("SX", longOutput.Result);
        }

        [Fact]
        public void FailingToolFallsBackToTheStoredRegistryValue()
        {
            string tool = Tool("exit 1");
            object stored = Registry.GetValue(Key, "GUID", null);

            try
            {
                // While the tool fails, two calls must agree on whatever GUID the machine holds.
                Assert.Equal(WMITest.Program.GetComputerID(tool), WMITest.Program.GetComputerID(tool));

                // Eight known GUID bytes pin the exact fallback string: H followed by 13
                // characters.
                Registry.SetValue(Key, "GUID", new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });
                Assert.Equal("HAEBAGBAFAYDQQ", WMITest.Program.GetComputerID(tool));
            }
            finally
            {
                if (stored != null)
                {
                    Registry.SetValue(Key, "GUID", stored);
                }
            }
        }
    }
}
