// Stand-in for the HASP dongle tool that the setup runs to read the hardware key ID. There is no
// dongle here, so it always reports that no key is found and exits non-zero.
using System;

namespace HaspTool
{
    public static class Program
    {
        public static int Main()
        {
            Console.WriteLine("No hardware key found.");

            return 1;
        }
    }
}
