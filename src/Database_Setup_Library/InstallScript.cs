/*
 * Runs as a setup installer that, after the files are copied, stands up a local MySQL service and
 * a time_attendance database beside the installed assembly. AfterInstall stops and removes any
 * existing MySQL service, clears old log files, finds a free TCP port (asking the user when one is
 * busy), rewrites my.ini, and installs and starts the service. It then connects as root, creates
 * the database from an embedded script, seeds public holidays, stores a machine ID in the settings
 * table and opens the port in the firewall. The path written to the TimeAndAttendance_bin file in
 * the system folder is the only state shared with BeforeUninstall, which reads it back to remove
 * the service.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Configuration.Install;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using WMITest;
using System.Threading;
using System.Collections.Generic;
using Time_and_Attendance_System.Classes;
using System.Data;
using NetFwTypeLib;
using MySql.Data.MySqlClient;
using System.Net.Sockets;

namespace Database_Setup_Library
{
    [RunInstaller(true)]
    public class InstallScript : System.Configuration.Install.Installer
    {
        /// <summary>
        /// The constructor subscribes the install event handlers, so nothing runs until the
        /// installer raises those events.
        /// </summary>
        public InstallScript()
        {
            InitializeComponent();
        }

        public static bool IsPortAvailable(int port)
        {
            using (TcpClient tcpClient = new TcpClient())
            {
                try
                {
                    tcpClient.Connect("127.0.0.1", port);
                }
                catch (Exception)
                {
                    return true;
                }

                return !tcpClient.Connected;
            }
        }

        /// <summary>
        /// Adds an enabled TCP rule for the port, open to all scopes, to the current firewall
        /// profile through the COM ProgIDs; failures are shown in a message box and never stop
        /// setup, and an error whose message contains "already been added" raises no dialog.
        /// </summary>
        private static void Open(int port, string name)
        {
            INetFwMgr fwMgr;

            Type tpFwMgr;

            try
            {
                tpFwMgr = Type.GetTypeFromProgID("HNetCfg.FwMgr");

                fwMgr = (INetFwMgr)Activator.CreateInstance(tpFwMgr);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());

                return;
            }

            try
            {
                Type tpOpenPort = Type.GetTypeFromProgID("HNetCfg.FWOpenPort");

                INetFwOpenPort fwOpenPort = (INetFwOpenPort)Activator.CreateInstance(tpOpenPort);

                INetFwProfile fwProfile = fwMgr.LocalPolicy.CurrentProfile;

                fwOpenPort.Scope = NET_FW_SCOPE_.NET_FW_SCOPE_ALL;

                fwOpenPort.Enabled = true;

                fwOpenPort.Name = name;

                fwOpenPort.Port = port;

                fwOpenPort.Protocol = NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP;

                fwProfile.GloballyOpenPorts.Add(fwOpenPort);
            }
            catch (Exception ex)
            {
                if (!ex.Message.Contains("already been added"))
                {
                    MessageBox.Show(ex.ToString());
                }
            }
        }

        /// <summary>
        /// Writes the embedded tool from ResourceStrings to a temp file so it can be run as an
        /// executable, then deletes it; a failed delete is ignored, and the returned ID starts with
        /// "S" or "H" as set by WMITest.Program.
        /// </summary>
        private static string GetComputerID()
        {
            string tempFile = Path.GetTempFileName();
            File.WriteAllBytes(tempFile, ResourceStrings.GetHaspTool());

            string id = WMITest.Program.GetComputerID(tempFile);

            try
            {
                File.Delete(tempFile);
            }
            catch
            {
            }

            return id;
        }

        /// <summary>
        /// Reads back the executable path that AfterInstall saved; the service is stopped and
        /// awaited before removal, but the removal itself is not awaited, and any error is only
        /// shown, so uninstall continues.
        /// </summary>
        private static void InstallScript_BeforeUninstall(object sender, InstallEventArgs e)
        {
            try
            {
                string directory = File.ReadAllText(Environment.GetFolderPath(Environment.SpecialFolder.System) + @"\TimeAndAttendance_bin");

                Process process;

                process = Process.Start("net.exe", "stop MySQL");
                process.WaitForExit();

                Process.Start(directory, "--remove MySQL");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void InitializeComponent()
        {
            this.BeforeUninstall += new System.Configuration.Install.InstallEventHandler(InstallScript_BeforeUninstall);
            this.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.InstallScript_AfterInstall);
        }

        private void InstallScript_AfterInstall(object sender, InstallEventArgs e)
        {
            // "assemblypath" is the installer context parameter for the installed assembly, so the
            // update executable is expected in the same folder.
            string updateExecutable = Path.GetDirectoryName(this.Context.Parameters["assemblypath"]) + "\\TimeAndAttendance_update.exe";

            try
            {
                // Saves the path for BeforeUninstall; if this write fails only a message is shown
                // and installation continues.
                File.WriteAllText(Environment.GetFolderPath(Environment.SpecialFolder.System) + @"\TimeAndAttendance_bin", updateExecutable);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }

            Process p;

            // Stopping and removing an existing service first lets the later "--install" start
            // clean; both waits have no timeout, and exit codes are not checked, so a missing
            // service does not stop setup.
            p = Process.Start("net.exe", "stop MySQL");
            p.WaitForExit();

            p = Process.Start(updateExecutable, "--remove MySQL");
            p.WaitForExit();


            string appDirectory = Path.GetDirectoryName(this.Context.Parameters["assemblypath"]);

            updateExecutable = appDirectory + "\\TimeAndAttendance_update.exe";

            int port = 3306;
            string dataDirectory = appDirectory + @"\mysql\data\";

            // Deletes old .err and .log files from the data folder, skipping the step when the
            // folder does not exist and ignoring files that cannot be deleted.
            foreach (string extension in new string[] { ".err", ".log" })
            {
                foreach (string log in Directory.Exists(dataDirectory) ? Directory.GetFiles(dataDirectory, "*" + extension) : new string[0])
                {
                    try
                    {
                        File.Delete(log);
                    }
                    catch { }
                }
            }

            // Repeats until the chosen port is free, prefilling the dialog with the last value;
            // for example, if 3306 is busy and the user enters 3307, 3307 is tested next. Cancel
            // throws InstallException, which aborts the install.
            while (!IsPortAvailable(port))
            {
                using (FormDatabaseConfig fc = new FormDatabaseConfig())
                {
                    fc.SetPort(port);

                    if (fc.ShowDialog() == DialogResult.OK)
                    {
                        port = fc.GetPort();
                    }
                    else
                    {
                        throw new InstallException("Installation cancelled.");
                    }
                }
            }

            // CRLF is normalised to LF so the "\n"-anchored replacements below match; the file is
            // written back with LF line endings.
            string myIni = File.ReadAllText(appDirectory + @"\my.ini").Replace("\r\n", "\n");
            myIni = myIni.Replace("[MYSQLAPPDIR]", appDirectory + @"\mysql");
            myIni = myIni.Replace("[MYSQLDATADIR]", appDirectory + @"\mysql\data\");
            // The port placeholder always becomes 3306 here; the chosen port is applied afterwards
            // by the "port=" rewrite, e.g. "\nport=3306\n" becomes "\nport=3307\n".
            myIni = myIni.Replace("[MYSQLPORT]", "3306");
            if (!myIni.Contains("mode=120"))
            {
                myIni += "\nuat=mode=120\n";
            }
            // Every line starting with "uat=mode=" is prefixed with "#", and the next two
            // replacements remove a "#" that sits directly after a [client] or [mysqld] header
            // line.
            myIni = myIni.Replace("\nuat=mode=", "\n#uat=mode=");
            myIni = myIni.Replace("\n[client]\n#", "\n[client]\n");
            myIni = myIni.Replace("\n[mysqld]\n#", "\n[mysqld]\n");

            // The replacement keeps the trailing newline the pattern matched, so each "port=" line
            // stays a line of its own.
            myIni = Regex.Replace(myIni, @"\nport=\d+\n", "\nport=" + port + "\n");

            File.WriteAllText(appDirectory + @"\my.ini", myIni);

            // Each wait is capped at 30 s, and a timeout is not checked; the connection retries
            // below absorb a slow service start.
            p = Process.Start(updateExecutable, "--install MySQL");
            p.WaitForExit(30000);
            p = Process.Start("net.exe", "start MySQL");
            p.WaitForExit(30000);

            // Tracks whether the overwrite prompt is still to be shown.
            bool check = true;

            // No database is named and root is used without a password, so the connection works
            // before time_attendance exists; Allow User Variables lets the embedded script use
            // @variables.
            string mysqlString = String.Format("server=localhost;userid=root;port={0};pooling=false;Convert Zero Datetime=True;Allow Zero Datetime=True;Connect Timeout=45;Connection Reset=true;Default Command Timeout=900;Max pool size=100;Allow User Variables=True;charset=utf8;Sslmode=none", port);

            // Makes up to 10 attempts, 2 s apart. Each failure is written to the event log and the
            // whole sequence is retried; the last one ends setup with an InstallException.
            for (int i = 0; i < 10; ++i)
            {
                try
                {
                    MySqlConnection connection = new MySqlConnection(mysqlString);

                    connection.Open();

                    try
                    {
                        // Succeeds only if the database already exists. In that case the user is
                        // asked once whether to overwrite; a retry after Yes overwrites without
                        // asking. Saying No opens the port and ends setup, and the existing data is
                        // kept.
                        connection.ChangeDatabase("time_attendance");

                        if (!check || MessageBox.Show("Found existing database, are you sure you want to overwrite it?", "", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                        {
                            check = false;

                            new MySqlScript(connection, "DROP DATABASE IF EXISTS time_attendance;").Execute();
                        }
                        else
                        {
                            connection.Close();
                            Open(port, "Time & Attendance MySQL Server");
                            return;
                        }
                    }
                    catch
                    {
                        connection.Close();
                        // Reached when time_attendance does not exist, or when the drop fails; the
                        // fresh connection is unopened, and the state check after the creation
                        // script reopens it if needed.
                        connection = new MySqlConnection(mysqlString);
                    }

                    // The embedded script must create time_attendance, since the connection
                    // switches to it right after.
                    MySqlScript script = new MySqlScript(connection, ResourceStrings.GetDatabaseScript());
                    script.Execute();

                    if (connection.State != ConnectionState.Open)
                    {
                        connection.Open();
                    }

                    connection.ChangeDatabase("time_attendance");

                    try
                    {
                        // Seeds this year and next, five rows each, e.g. 2024 and 2025 give ten
                        // rows; single quotes in names are backslash-escaped, and any failure
                        // skips the remaining holidays without stopping setup.
                        for (int j = 0; j < 2; j++)
                        {
                            Dictionary<string, DateTime> ph = DateUtils.GetHolidays(DateTime.Now.Year + j);

                            foreach (KeyValuePair<string, DateTime> kpv in ph)
                            {
                                script.Query = String.Format("insert into public_holidays (datum, stellingnaam) values ('{0}', '{1}')", kpv.Value.ToString("yyyy-MM-dd"), kpv.Key.Replace("'", "\\'"));
                                script.Execute();
                            }
                        }
                    }
                    catch { }

                    // Unlike the holiday and hardlock steps, this statement is not guarded, so a
                    // failure here sends the attempt to the retry handler.
                    script = new MySqlScript(connection, "ALTER TABLE connection_log AUTO_INCREMENT = 1;");
                    script.Execute();

                    try
                    {
                        // If either settings update or the ID lookup fails, the user is asked to
                        // install the tool manually, and setup still opens the port and finishes.
                        script.Query = "UPDATE settings SET value = 1 WHERE setting = 'hardlock'";
                        script.Execute();

                        string md = GetComputerID();

                        script.Query = String.Format("UPDATE settings SET value = '{0}' WHERE setting = 'hardlock_data'", MySqlHelper.EscapeString(md));
                        script.Execute();
                    }
                    catch (Exception)
                    {
                        MessageBox.Show("Please install HaspUserSetup manually.");
                    }

                    Open(port, "Time & Attendance MySQL Server");
                    connection.Close();
                }
                catch (Exception ex)
                {
                    // i counts from 0, so the attempt with i equal to 9 is the tenth and last.
                    EventLog.WriteEntry("Time and Attendance Setup", "Attempt " + i + ": " + ex.Message, EventLogEntryType.Warning);
                    if (i == 9)
                    {
                        throw new InstallException(ex.Message, ex);
                    }
                    Thread.Sleep(2000);
                    continue;
                }

                // Reached only after a full successful pass, which ends the retries.
                break;
            }
        }
    }
}
