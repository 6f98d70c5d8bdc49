// Stand-in for the Windows installer host that runs the setup's custom actions:
// "InstallUtil.exe [/u] PATH/Database_Setup_Library.dll" creates each [RunInstaller(true)]
// Installer of the assembly, gives it the assembly's full path as "assemblypath", and raises the
// install events or, with /u, the uninstall ones.
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Reflection;

namespace InstallUtil
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string path = Path.GetFullPath(args[args.Length - 1]);
            string[] steps = args[0] == "/u" ? new[] { "OnBeforeUninstall", "OnAfterUninstall" } : new[] { "OnBeforeInstall", "OnAfterInstall" };

            try
            {
                foreach (Type type in Assembly.LoadFrom(path).GetTypes())
                {
                    if (!typeof(Installer).IsAssignableFrom(type) || !type.GetCustomAttributes<RunInstallerAttribute>().Any(a => a.RunInstaller))
                    {
                        continue;
                    }

                    Installer installer = (Installer)Activator.CreateInstance(type);
                    // Set as the real host's "/assemblypath=" gives it: Mono's InstallContext keeps the
                    // slash in a parameter's name.
                    installer.Context = new InstallContext();
                    installer.Context.Parameters["assemblypath"] = path;

                    // Mono's Installer.Install and Uninstall raise no events: the On... methods do.
                    foreach (string step in steps)
                    {
                        typeof(Installer).GetMethod(step, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(installer, new object[] { new Hashtable() });
                    }
                }
            }
            catch (TargetInvocationException ex)
            {
                Console.Error.WriteLine(ex.InnerException.Message);

                return 1;
            }

            return 0;
        }
    }
}
