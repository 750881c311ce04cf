/*
 * Runs the whole install as a one-second timer loop that moves through the phases DL, MANUAL, EXEC
 * and FINAL. Clicking Install starts the DL phase and the timer. Each tick first settles the
 * process held in ClassInstaller.myProcess or waits for a browser download, then starts the job at
 * index, or switches phase once listJobs is used up. The fields phase, index, listJobs,
 * waitDownload and errors are the state shared between ticks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using IniParser.Model;

namespace Miku_Installer
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml: each timer tick drives the next step of the install
    /// (DL: wget downloads, MANUAL: browser downloads, EXEC: installers, FINAL: doFinal).
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Holds the jobs of the current phase; startPhase refills it, and in EXEC it replaces it
        /// with the list from getListToINS.
        /// </summary>
        List<KeyDataCollection> listJobs = new List<KeyDataCollection>();
        string phase = "";
        /// <summary>
        /// Points at the job now running or next to start; it advances only after a process is
        /// settled or a manual download is confirmed.
        /// </summary>
        int index = 0;
        /// <summary>
        /// Counts ticks since the window was created and is passed to isDownload as its clock.
        /// </summary>
        int tick = 0;
        /// <summary>
        /// While true, every tick stops at isDownload until the browser download of listJobs[index]
        /// is reported complete.
        /// </summary>
        bool waitDownload = false;
        /// <summary>
        /// Gains one line per failed start or download and is never cleared, so every later status
        /// shows all failures.
        /// </summary>
        string errors = "";
        DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };

        public MainWindow()
        {
            InitializeComponent();
            ClassInstaller.doLoad();
            ClassInstaller.doInitial();
            if (ClassInstaller.checkUpdate())
            {
                MessageBox.Show("Windows updates are waiting: install them first, then restart Miku Installer.", Title);
            }
            // The DEP pass runs before the loop because the toINS2 flags the loop reads depend on
            // it; startPhase clears listJobs again, so this list is never installed from.
            ClassInstaller.getListJob(listJobs, "DEP");
            foreach (KeyDataCollection iniEntry in ClassInstaller.getListUsed())
            {
                if (iniEntry["toINS2"] == "True") listComponents.Items.Add(iniEntry["Title"]);
            }
            setStatus(listComponents.Items.Count + " component(s) to install");
            timer.Tick += timer_Tick;
        }

        void Install_Click(object sender, RoutedEventArgs e)
        {
            // Disabling the button keeps a second click from restarting the phases while the timer
            // runs.
            buttonInstall.IsEnabled = false;
            startPhase("DL");
            timer.Start();
        }

        void startPhase(string name)
        {
            Trace.WriteLine("----------- Phase " + name + " ---------");
            phase = name;
            index = 0;
            listJobs.Clear();
            // FINAL gets no jobs, so its first tick goes straight to the end branch.
            if (name == "EXEC") listJobs = ClassInstaller.getListToINS();
            else if (name != "FINAL") ClassInstaller.getListJob(listJobs, name);
        }

        void setStatus(string s)
        {
            textStatus.Text = errors + s;
        }

        void timer_Tick(object sender, EventArgs e)
        {
            tick++;
            // A start error or an exited process counts as done and moves index on; a process
            // still running makes the tick return and check again one second later.
            if (ClassInstaller.myProcess != null)
            {
                KeyDataCollection iniEntry = ClassInstaller.myIniEntry;
                if (ClassInstaller.myProcessStartErr) errors += "Could not start: " + iniEntry["FileName"] + "\n";
                else if (!ClassInstaller.myProcess.HasExited) return;
                else if (ClassInstaller.myTypeProcess == "WGET" && !ClassInstaller.checkIfWgetOK(iniEntry))
                {
                    errors += "Download failed: " + iniEntry["FileName"] + "\n";
                }
                ClassInstaller.myProcess = null;
                index++;
            }
            if (waitDownload)
            {
                if (!ClassInstaller.isDownload(listJobs[index], tick)) return;
                waitDownload = false;
                index++;
            }
            // Only one job starts per tick; the return makes the next tick begin by waiting on the
            // new process or download.
            if (index < listJobs.Count)
            {
                KeyDataCollection iniEntry = listJobs[index];
                if (phase == "DL")
                {
                    setStatus("Downloading " + iniEntry["FileName"]);
                    ClassInstaller.doWget(iniEntry);
                }
                else if (phase == "MANUAL")
                {
                    // Removing any earlier download first means the file isDownload later finds
                    // comes from this browser visit.
                    ClassInstaller.doDeleteDownload(iniEntry);
                    ClassInstaller.doWeb(iniEntry);
                    waitDownload = true;
                    setStatus("Please download " + iniEntry["FileName"] + " in the browser (into Downloads)");
                }
                else
                {
                    setStatus("Installing " + iniEntry["Title"]);
                    ClassInstaller.doExec(iniEntry);
                }
                return;
            }
            // A finished list only switches phase here, so the first job of the new phase starts
            // on the following tick.
            if (phase == "DL") startPhase("MANUAL");
            else if (phase == "MANUAL") startPhase("EXEC");
            else if (phase == "EXEC")
            {
                startPhase("FINAL");
                setStatus("Final arrangement...");
            }
            else
            {
                timer.Stop();
                ClassInstaller.doFinal();
                ClassInstaller.myProcess = null;
                setStatus("Finished: MikuMikuDance is installed.");
            }
        }
    }
}
