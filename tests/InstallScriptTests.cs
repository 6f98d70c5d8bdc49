using System;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Database_Setup_Library;
using MySql.Data.MySqlClient;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Runs InstallScript as the setup host does, on a folder that holds what the package installs,
    /// with the stand-ins of stubs/ on PATH. Each test stops the server that it started.
    /// </summary>
    public class InstallScriptTests : IDisposable
    {
        private static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));

        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        private class Host : InstallScript
        {
            public Host(string folder)
            {
                Context = new InstallContext();
                Context.Parameters["assemblypath"] = Path.Combine(folder, "Database_Setup_Library.dll");
            }

            public void AfterInstall()
            {
                OnAfterInstall(new Hashtable());
            }

            public void BeforeUninstall()
            {
                OnBeforeUninstall(new Hashtable());
            }
        }

        public InstallScriptTests()
        {
            Environment.SetEnvironmentVariable("PATH", Stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
            Directory.CreateDirectory(folder);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "my.ini"), Path.Combine(folder, "my.ini"));
            File.Copy(Path.Combine(Stubs, "TimeAndAttendance_update.exe"), Path.Combine(folder, "TimeAndAttendance_update.exe"));
        }

        public void Dispose()
        {
            Process.Start("net.exe", "stop MySQL").WaitForExit();
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Runs the step and answers each window that it opens by pressing the named button, after
        /// putting the given port into the port dialog. A timer on this thread ticks inside the
        /// modal loops.
        /// </summary>
        private void Run(Action<Host> step, string button = "OK", int port = 0)
        {
            using (Timer timer = new Timer { Interval = 500 })
            {
                timer.Tick += (sender, e) =>
                {
                    foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
                    {
                        if (form is FormDatabaseConfig dialog && port != 0)
                        {
                            dialog.SetPort(port);
                        }

                        form.Controls.OfType<Button>().First(b => b.Text == button).PerformClick();
                    }
                };
                timer.Start();

                step(new Host(folder));
            }
        }

        private static string Query(string sql, int port = 3306)
        {
            return Convert.ToString(MySqlHelper.ExecuteScalar("server=127.0.0.1;userid=root;database=time_attendance;Sslmode=none;port=" + port, sql));
        }

        [Fact]
        public void AfterInstallCreatesTheDatabase()
        {
            Run(host => host.AfterInstall());

            Assert.Equal("1", Query("SELECT value FROM settings WHERE setting = 'hardlock'"));
            Assert.Matches("^H[A-Z2-7]{13}$", Query("SELECT value FROM settings WHERE setting = 'hardlock_data'"));
            Assert.Equal("10", Query("SELECT COUNT(*) FROM public_holidays WHERE YEAR(datum) IN (YEAR(NOW()), YEAR(NOW()) + 1)"));
        }

        [Fact]
        public void BeforeUninstallStopsTheServer()
        {
            Run(host =>
            {
                host.AfterInstall();
                host.BeforeUninstall();
            });

            Assert.True(InstallScript.IsPortAvailable(3306));
        }
    }
}
