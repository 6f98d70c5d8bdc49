/*
 * Calls InstallScript's install and uninstall hooks through a subclass that exposes them, in a
 * fresh temp folder seeded with my.ini and the update tool. The tests then check the server and
 * database by querying it directly. Listeners hold ports to force the port dialog. The assembly
 * attribute runs the tests one at a time because they share port 3306 and the MySQL service.
 */
using System;
using System.Collections;
using System.Collections.Generic;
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
        /// <summary>
        /// Climbs four levels from the test output folder to the stubs folder, so this path depends
        /// on the build's output layout.
        /// </summary>
        private static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));

        /// <summary>
        /// xUnit builds one instance per test, so each test gets its own GUID-named folder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        private class Host : InstallScript
        {
            public Host(string folder)
            {
                Context = new InstallContext();
                Context.Parameters["assemblypath"] = Path.Combine(folder, "Database_Setup_Library.dll");
            }

            /// <summary>
            /// These wrappers expose the protected hooks and call them with an empty saved state.
            /// </summary>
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
            // Tests edit this copy of my.ini, never the template in the output folder.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "my.ini"), Path.Combine(folder, "my.ini"));
            File.Copy(Path.Combine(Stubs, "TimeAndAttendance_update.exe"), Path.Combine(folder, "TimeAndAttendance_update.exe"));
        }

        public void Dispose()
        {
            // Runs even when the test never started the server, and the exit code is not checked.
            Process.Start("net.exe", "stop MySQL").WaitForExit();
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Runs the step and answers each window that it opens by pressing the named button (or its
        /// only one), after putting the given port into the port dialog. A timer on this thread
        /// ticks inside the modal loops. Returns how many windows were answered.
        /// </summary>
        private int Run(Action<Host> step, string button = "OK", int port = 0)
        {
            // A set, because later ticks can see the same form again before it closes, and each
            // window must count once.
            HashSet<Form> answered = new HashSet<Form>();

            // Disposing the timer when step returns stops clicks from leaking into a later Run.
            using (Timer timer = new Timer { Interval = 500 })
            {
                timer.Tick += (sender, e) =>
                {
                    // ToArray takes a snapshot of the open forms, because clicking closes them and
                    // would change the collection while it is being walked.
                    foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
                    {
                        // A port of 0 leaves the dialog's value as InstallScript set it.
                        if (form is FormDatabaseConfig dialog && port != 0)
                        {
                            dialog.SetPort(port);
                        }

                        // A window with no button of that text must have exactly one button, or
                        // Single throws inside the tick.
                        Button[] buttons = form.Controls.OfType<Button>().ToArray();
                        (buttons.FirstOrDefault(b => b.Text == button) ?? buttons.Single()).PerformClick();
                        answered.Add(form);
                    }
                };
                timer.Start();

                // Any exception from step reaches the test only after the timer has been disposed.
                step(new Host(folder));
            }

            return answered.Count;
        }

        private static string Query(string sql, int port = 3306)
        {
            // Connects as root, with no password given, over loopback to time_attendance.
            // ExecuteScalar returns the first column of the first row, and Convert.ToString turns
            // null into an empty string.
            return Convert.ToString(MySqlHelper.ExecuteScalar("server=127.0.0.1;userid=root;database=time_attendance;Sslmode=none;port=" + port, sql));
        }

        [Fact]
        public void AfterInstallCreatesTheDatabase()
        {
            Run(host => host.AfterInstall());

            Assert.Equal("1", Query("SELECT value FROM settings WHERE setting = 'hardlock'"));
            Assert.Matches("^H[A-Z2-7]{13}$", Query("SELECT value FROM settings WHERE setting = 'hardlock_data'"));
            // Ten rows cover the current and next year, five holidays each.
            Assert.Equal("10", Query("SELECT COUNT(*) FROM public_holidays WHERE YEAR(datum) IN (YEAR(NOW()), YEAR(NOW()) + 1)"));
        }

        [Fact]
        public void ServerThatNeverStartsEndsSetupWithAnError()
        {
            // An unknown option keeps the server from starting, which AfterInstall must report as
            // an InstallException.
            File.AppendAllText(Path.Combine(folder, "my.ini"), "no-such-option=1\n");

            Assert.Throws<InstallException>(() => Run(host => host.AfterInstall()));
        }

        [Fact]
        public void BeforeUninstallStopsTheServer()
        {
            Run(host =>
            {
                host.AfterInstall();
                host.BeforeUninstall();
            });

            // Port 3306 being free again shows that the server has stopped.
            Assert.True(InstallScript.IsPortAvailable(3306));
        }

        [Fact]
        public void TakenPortIsReplacedByTheOneChosenInTheDialog()
        {
            TcpListener taken = new TcpListener(IPAddress.Loopback, 3306);
            // Binding to port 0 lets the system pick a free port. That port is released for the
            // dialog to answer with, while 3306 stays held so InstallScript finds it taken.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            taken.Start();
            string ini = Path.Combine(folder, "my.ini");
            // Gives my.ini CRLF line endings, as a Windows-edited file would have.
            File.WriteAllText(ini, File.ReadAllText(ini).Replace("\n", "\r\n"));

            try
            {
                Run(host => host.AfterInstall(), "OK", port);
            }
            finally
            {
                taken.Stop();
            }

            // Splitting on \n leaves a trailing \r on CRLF lines, so exactly two rewritten lines
            // must read port= and the chosen port with no \r.
            Assert.Equal(2, File.ReadAllText(ini).Split('\n').Count(line => line == "port=" + port));
            // The database answering on the chosen port shows the server started with the
            // rewritten my.ini.
            Assert.Equal("1", Query("SELECT value FROM settings WHERE setting = 'hardlock'", port));
        }

        [Fact]
        public void CancelInThePortDialogEndsSetupBeforeMyIniIsWritten()
        {
            // The template is read before anything runs, so Cancel can be shown to leave my.ini
            // unchanged byte for byte.
            string template = File.ReadAllText(Path.Combine(folder, "my.ini"));
            TcpListener taken = new TcpListener(IPAddress.Loopback, 3306);
            taken.Start();

            try
            {
                // Every window with a Cancel button gets it pressed, so the port dialog returns
                // DialogResult.Cancel.
                InstallException ex = Assert.Throws<InstallException>(() => Run(host => host.AfterInstall(), "Cancel"));
                Assert.Equal("Installation cancelled.", ex.Message);
            }
            finally
            {
                taken.Stop();
            }

            Assert.Equal(template, File.ReadAllText(Path.Combine(folder, "my.ini")));
        }

        [Fact]
        public void ReinstallAnsweredNoKeepsTheExistingDatabase()
        {
            Run(host => host.AfterInstall());
            // Marks a row that a rebuilt database would lose.
            Query("UPDATE settings SET value = 'kept' WHERE setting = 'hardlock_data'");

            // The question, then the firewall's message: the port is opened all the same.
            Assert.Equal(2, Run(host => host.AfterInstall(), "No"));
            // The marker survives, so answering No skipped recreating the database.
            Assert.Equal("kept", Query("SELECT value FROM settings WHERE setting = 'hardlock_data'"));
        }
    }
}
