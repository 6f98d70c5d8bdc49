/*
 * Derives a machine identifier: it runs a given tool and, if its output has a "Hardware Key ID"
 * line, returns that value prefixed with "S". Otherwise it returns "H" plus an encoded ID read
 * from, or first stored in, the GUID value under the Windows CurrentVersion registry key.
 */
using System;
using System.Diagnostics;
using Microsoft.Win32;

namespace WMITest
{
    public class Program
    {
        /// <summary>
        /// Returns null when the process does not start, exits with a nonzero code, or prints no
        /// usable line.
        /// </summary>
        private static String RunCommand(string file)
        {
            ProcessStartInfo start = new ProcessStartInfo();

            start.FileName = file;
            start.RedirectStandardOutput = true;
            start.UseShellExecute = false;
            start.WindowStyle = ProcessWindowStyle.Hidden;
            start.CreateNoWindow = true;

            Process process = Process.Start(start);

            if (process == null)
            {
                return null;
            }

            // Read before waiting: a tool that fills the pipe would otherwise never exit.
            String text = process.StandardOutput.ReadToEnd();

            process.WaitForExit();

            if (process.ExitCode != 0)
            {
                return null;
            }

            // Output is split on Environment.NewLine, and a line must contain exactly one colon;
            // "Hardware Key ID: 12345" yields "12345", while a value containing more colons is
            // skipped.
            String[] lines = text.Split(new string[] { Environment.NewLine }, System.StringSplitOptions.None);

            foreach (String str in lines)
            {
                if (!str.StartsWith("Hardware Key ID"))
                {
                    continue;
                }

                String[] split = str.Split(new char[] { ':' });

                if (split.Length != 2)
                {
                    continue;
                }

                return split[1].Trim();
            }

            return null;
        }

        public static String GetComputerID(String fileName)
        {
            String key = RunCommand(fileName);

            if (!String.IsNullOrEmpty(key))
            {
                return "S" + key;
            }
            else
            {
                return "H" + CreateUniqueId();
            }
        }

        private static String CreateUniqueId()
        {
            // A GUID value that exists but is not a byte array is treated as missing and
            // overwritten.
            object guidBytes = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion", @"GUID", null);

            string key;

            if (guidBytes == null || !(guidBytes is byte[]))
            {
                //	generate a guid for this win installation
                Guid guid = Guid.NewGuid();

                byte[] bGuid = new byte[8];

                // Folds the 16 GUID bytes into 8 by XORing adjacent pairs (0 with 1, 2 with 3, and
                // so on).
                for (int i = 0; i < 8; i++)
                {
                    bGuid[i] = (byte)(guid.ToByteArray()[i * 2] ^ guid.ToByteArray()[i * 2 + 1]);
                }

                //	write the guid
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion", @"GUID", bGuid);

                key = NORDEVEX.Shared.Base32.ToBase32(bGuid);
            }
            else
            {
                key = NORDEVEX.Shared.Base32.ToBase32((byte[])guidBytes);
            }

            return key;
        }
    }
}
