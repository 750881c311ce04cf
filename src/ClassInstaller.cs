/*
 * Drives a dependency installer from an INI file: doLoad reads the dependency list, and doInitial
 * adds a runtime "RT" section of working folders, copies helper tools and marks every needed
 * section as Used. getListJob then decides per phase which entries are already present, which must
 * be installed and which must be downloaded. doWget and doExec start downloads and installers
 * through the single shared myProcess slot. doFinal unpacks archives, copies tools into the bin
 * folder, creates shortcuts and deletes the temporary extraction folders. All of it shares the
 * static ini object, so doLoad must run before doInitial, and doInitial before any other call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management.Automation.Runspaces;
using System.Linq;
using System.Management.Automation;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using IniParser;
using IniParser.Model;
using WindowsShortcutFactory;
using System.ComponentModel;

namespace Miku_Installer
{
    /// <summary>
    /// All state is static and shared by every caller: the parsed INI data, the one tracked
    /// external process and the download-polling counters.
    /// </summary>
    public class ClassInstaller
    {
        static readonly Assembly _Assembly = Assembly.GetExecutingAssembly();
        /// <summary>
        /// Holds both the sections read from Dependency.ini and the "RT" section that doInitial
        /// adds at run time. Code reads paths such as SrcZip_Path and bin_Path from RT, so every
        /// method that uses them depends on doInitial having run.
        /// </summary>
        static IniData ini;
        /// <summary>
        /// The one long-running process slot. doWget and doExec refuse to start while it is
        /// non-null, and within this class only doFinal sets it back to null, so the caller must
        /// clear it once the process has ended.
        /// </summary>
        public static Process myProcess;
        /// <summary>
        /// Set by execCmd when Start throws. In that case myProcess still holds the unstarted
        /// Process object, so callers must test this flag rather than only test for null.
        /// </summary>
        public static bool myProcessStartErr = false;
        /// <summary>
        /// Set by doWget and doExec to the entry the running process belongs to, so a caller
        /// polling myProcess knows which section to check afterwards.
        /// </summary>
        public static KeyDataCollection myIniEntry;
        /// <summary>
        /// "WGET" when set by doWget and "EXEC" when set by doExec.
        /// </summary>
        public static string myTypeProcess;
        /// <summary>
        /// Tick of the last observed growth of a browser download. isDownload uses it together with
        /// isDownloadSize, and both are reset to 0 after a successful copy.
        /// </summary>
        public static int isDownloadStart = 0;
        /// <summary>
        /// Last observed length of the file being downloaded. A value of 0 means no download is
        /// being tracked yet.
        /// </summary>
        public static long isDownloadSize = 0;
        /// <summary>
        /// When true, getListJob skips every "already installed" test, so each Used entry is
        /// treated as missing.
        /// </summary>
        static bool modeTest = false;
        /// <summary>
        /// Feeds CreateNoWindow as its negation, so false asks for no console window.
        /// </summary>
        static bool modeDOS = false;
        /// <summary>
        /// Used as UseShellExecute by both execCmd and execShortCmd. With the shell, a document or
        /// a folder path can be started as well as an executable.
        /// </summary>
        static bool modeSHELL = true;



        /// <summary>
        /// Extraction folders queued by doExec and move2bin. doFinal deletes each one that still
        /// exists as its last step, so nothing queued here is read after that point.
        /// </summary>
        static List<string> dirToClean = new List<string>();
        /// <summary>
        /// Triche
        /// </summary>
        static void L(string w)
        {
            // Shorthand that writes one line to the Trace listeners.
            Trace.WriteLine(w);
        }
        /// <summary>
        /// Manual driver: prepares the runtime section, prints environment folders and the Visual
        /// C++ scan, then runs the DL-phase jobs followed by the MANUAL-phase jobs, and waits for
        /// console input at the end.
        /// </summary>
        static void Test(string[] args)
        {
            Trace.WriteLine("Hello World!");
            doInitial();



            L(Environment.MachineName);
            L(Environment.UserName);
            L(Environment.OSVersion.ToString());
            L(Environment.OSVersion.VersionString);
            L(Environment.OSVersion.ServicePack);
            L(Environment.CurrentDirectory);
            L(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
            L(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            L(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
            L(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
            L(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
            L(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86));
            L(Environment.GetFolderPath(Environment.SpecialFolder.Programs));
            L(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
            L(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
            L(Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
            L(Environment.GetFolderPath(Environment.SpecialFolder.Favorites));
            L(Environment.GetFolderPath(Environment.SpecialFolder.Resources));
            L(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu));
            L(Environment.GetFolderPath(Environment.SpecialFolder.System));
            L(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86));
            L(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
            L(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
            L(Environment.GetFolderPath(Environment.SpecialFolder.Windows));


            string dispVC;
            checkVC("2099", out dispVC);
            Trace.WriteLine(dispVC);

            List<KeyDataCollection> listJobs = new List<KeyDataCollection>();
            string test = "DL";
            getListJob(listJobs, test);
            foreach (KeyDataCollection iniEntry in listJobs)
            {
                Trace.WriteLine(iniEntry);
                doWget(iniEntry);
                doExec(iniEntry);
            }

            List<KeyDataCollection> listManualJobs = new List<KeyDataCollection>();
            test = "MANUAL";
            getListJob(listManualJobs, test);
            foreach (KeyDataCollection iniEntry in listManualJobs)
            {
                Trace.WriteLine(iniEntry);
                doExec(iniEntry);
            }

            Console.ReadLine();
        }

        //--------------------------------------------------------------------
        public static void DumpIniDep()
        {
            // Debug dump of every section and key.
            foreach (var section in ini.Sections)
            {
                Trace.Write("---------- Section --------- : ");
                Trace.WriteLine("[" + section.SectionName + "]");

                // print all the key-value pairs
                foreach (var key in section.Keys)
                {
                    Trace.WriteLine(key.KeyName + " = " + key.Value);
                }
            }
            // Beyond printing, this part changes Dep_All in memory: it adds keys 98 and 99 and
            // drops the keys that are not integers. Any later call to getOrderedListOfDep sees
            // these changes.
            Trace.WriteLine("========================");
            var depAll = ini["Dep_All"];
            depAll["99"] = "En plus";
            depAll["98"] = "En  plus plus";
            foreach (KeyData kd in depAll)
            {
                int num;
                if (Int32.TryParse(kd.KeyName, out num)) { Trace.WriteLine(kd.KeyName + " = " + kd.Value); }
                else { depAll.RemoveKey(kd.KeyName); }
            }
            Trace.WriteLine("-------- End of scan --------");
            foreach (var kd in depAll)
            {
                Trace.WriteLine(kd.KeyName + " =>>> " + kd.Value);
            }
            Trace.WriteLine(depAll["Version"]);
            Trace.WriteLine(ini["Dep_All"]["Version"]);
        }

        //-------------------------------------------------------------------
        public static bool checkVC(string year, out string dispVC)
        {
            // Scans the machine-wide Uninstall registry key. For each subkey it lowercases
            // DisplayName, using a placeholder text when the value is missing so the entry is
            // skipped. It keeps names containing "visual c++" but not "debug" and appends each one
            // to dispVC. It stops with true at the first kept name that also contains "x64" and
            // the year string, so dispVC lists only the entries scanned up to that match.
            bool ret = false;
            dispVC = "";
            string rkeyUninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
            RegistryKey rHKLM = Microsoft.Win32.Registry.LocalMachine;
            RegistryKey UninstallKey = rHKLM.OpenSubKey(rkeyUninstall);
            string[] subKeyNames = UninstallKey.GetSubKeyNames();
            if (subKeyNames == null) return false;
            string lcDisplayName;
            foreach (string KeyStr in subKeyNames)
            {
                RegistryKey RK = rHKLM.OpenSubKey(rkeyUninstall + "\\" + KeyStr);
                lcDisplayName = ((string)RK.GetValue("DisplayName", "---Existe pas ---")).ToLower();
                RK.Close();
                // The test is on lowercased text, so it matches "Visual C++" in any case. For
                // example, "Microsoft Visual C++ 2015-2022 Redistributable (x64)" with year "2015"
                // passes both this filter and the x64/year test below.
                if (!lcDisplayName.Contains("visual c++") || lcDisplayName.Contains("debug")) continue;
                dispVC += lcDisplayName + "\n";
                if (lcDisplayName.Contains("x64") && lcDisplayName.Contains(year))
                {
                    ret = true;
                    Trace.WriteLine(lcDisplayName);
                    break;
                }
            }
            UninstallKey.Close();
            return ret;
        }
        public static bool checkDotNet(string version)
        {
            // Runs CheckDotNet.bat from the bin folder with tmp as its working directory and waits
            // for it. The batch is expected to leave dotnet.txt in tmp. Returns false when either
            // the batch or its output file is missing.
            bool ret = false;
            string strFilePathCheckDotNetBat = Path.Combine(ini["RT"]["bin_Path"], "CheckDotNet.bat");
            if (!File.Exists(strFilePathCheckDotNetBat)) return false;

            string WDir_Path = ini["RT"]["tmp_Path"];
            string filepathCheckDotNetTxt = Path.Combine(WDir_Path, "dotnet.txt");
            string lcargsShell = "";
            execShortCmd(strFilePathCheckDotNetBat, lcargsShell, WDir_Path);


            if (!File.Exists(filepathCheckDotNetTxt)) return false;
            string[] lines = System.IO.File.ReadAllLines(filepathCheckDotNetTxt);
            // Prefix match on the runtime line. Version "6.0" matches a line such as
            // "Microsoft.WindowsDesktop.App 6.0.25 [path]" and also any other 6.0.x runtime.
            string lc = "Microsoft.WindowsDesktop.App " + version;
            foreach (string line in lines)
            {
                if (line.StartsWith(lc))
                {
                    ret = true;
                    break;
                }
            }
            // The output file is removed after each check. A later call that produces no output
            // then finds no file and returns false, instead of reading the result of an earlier
            // run.
            if (File.Exists(filepathCheckDotNetTxt))
            {
                File.Delete(filepathCheckDotNetTxt);
            }

            return ret;
        }
        public static bool checkUpdate()
        {
            // Runs SearchUpdate.exe through CMD so that ">update.txt" is handled as a redirection
            // into tmp, waits for it, then looks for a line starting with "Count==".
            bool ret = false;
            string strFilePathSearchUpdate = Path.Combine(ini["RT"]["bin_Path"], "SearchUpdate.exe");
            if (!File.Exists(strFilePathSearchUpdate)) return false;

            string WDir_Path = ini["RT"]["tmp_Path"];
            string filepathCheckTxt = Path.Combine(WDir_Path, "update.txt");
            string lcargsShell = ">update.txt";
            doCmd(strFilePathSearchUpdate, lcargsShell, WDir_Path);



            if (!File.Exists(filepathCheckTxt)) return false;
            string[] lines = System.IO.File.ReadAllLines(filepathCheckTxt);
            string lc = "Count==";
            foreach (string line in lines)
            {
                if (line.StartsWith(lc))
                {
                    // Only the single character right after "Count==" is parsed. "Count==3" gives
                    // 3 and so true, "Count==0" leaves ret false, and "Count==12" is read as 1.
                    if (int.Parse(Convert.ToString(line[lc.Length])) > 0)
                    {
                        ret = true;
                    }

                }
            }
            if (File.Exists(filepathCheckTxt))
            {
                File.Delete(filepathCheckTxt);
            }

            return ret;
        }

        /// <summary>
        /// Marks a section as Used, but only if it has a FileName key, then recurses into each
        /// comma-separated name in its Need key, with surrounding spaces trimmed. A dependency
        /// pulled in through Need is therefore marked even when it has no entry of its own in
        /// Dep_All. An empty or null name ends the recursion.
        /// </summary>
        public static void setUsed(string depName)
        {
            if (depName == null || depName == "") return;
            if (ini[depName].ContainsKey("FileName")) ini[depName]["Used"] = "True";
            if (ini[depName]["Need"] != null)
            {
                string[] arrNeedDeps = ini[depName]["Need"].Split(',');
                foreach (string s in arrNeedDeps)
                {
                    string t = s.Trim();
                    Trace.WriteLine("UseDep " + depName + " => " + t);
                    setUsed(t);
                }
            }
        }
        /// <summary>
        /// Collects the key sets of sections whose Used value is exactly "True", in the order the
        /// sections appear in the file.
        /// </summary>
        public static List<KeyDataCollection> getListUsed()
        {
            List<KeyDataCollection> ret = new List<KeyDataCollection>();
            foreach (SectionData sd in ini.Sections)
            {
                if (sd.Keys.ContainsKey("Used"))
                {
                    if (ini[sd.SectionName]["Used"] == "True")
                    {
                        ret.Add(sd.Keys);
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Same as getListUsed but for toDL, a flag that getListJob sets. The result is only
        /// current after a getListJob pass.
        /// </summary>
        public static List<KeyDataCollection> getListToDL()
        {
            List<KeyDataCollection> ret = new List<KeyDataCollection>();
            foreach (SectionData sd in ini.Sections)
            {
                if (sd.Keys.ContainsKey("toDL"))
                {
                    if (ini[sd.SectionName]["toDL"] == "True")
                    {
                        ret.Add(sd.Keys);
                    }
                }
            }
            return ret;
        }
        /// <summary>
        /// Walks Dep_All's numeric order rather than file order, so installers come back in the
        /// sequence given by the keys 10 to 99. It depends on toINS, which getListJob sets.
        /// </summary>
        public static List<KeyDataCollection> getListToINS()
        {
            List<KeyDataCollection> ret = new List<KeyDataCollection>();
            List<string> ordDep = getOrderedListOfDep();
            foreach (string s in ordDep)
            {
                if (ini[s].ContainsKey("toINS"))
                {
                    if (ini[s]["toINS"] == "True") ret.Add(ini[s]);
                }
            }
            return ret;
        }
        //--------------------------------------------------------------------
        public static List<string> getOrderedListOfDep()
        {
            // Dep_All maps two-digit numeric keys to section names. Keys are probed from 10 to 99
            // in ascending order, so gaps are allowed and keys outside that range, such as
            // "Version" or "5", are ignored. For example, keys 10=Dep_A, 30=Dep_C and 20=Dep_B
            // yield Dep_A, Dep_B, Dep_C.
            KeyDataCollection KDC = ini["Dep_All"];

            List<string> ret = new List<string>();
            for (int i = 10; i <= 99; i++)
            {

                if (KDC.ContainsKey(i.ToString()))
                {
                    string depName = KDC[i.ToString()];
                    ret.Add(depName);
                }
            }
            return ret;
        }
        /// <summary>
        /// For each dependency in Dep_All order, resets toDL, toINS and toINS2 to "False", then
        /// considers only sections carrying a Used key. Any passing presence test (file, Visual
        /// C++, System32 file, .NET runtime, HKLM value, HKCR key) skips the entry, leaving all
        /// three flags false. Otherwise toINS2 is set, toINS is also set when Exec is "True", and
        /// toDL depends on the phase and on whether the archive is already in SrcZip. Appends the
        /// entries marked toDL to listJobs and returns how many were added.
        /// </summary>
        public static int getListJob(List<KeyDataCollection> listJobs, string phase)
        {
            int nb = 0;
            List<string> ordDep = getOrderedListOfDep();
            foreach (string depName in ordDep)
            {
                if (depName == "Dep_MikuVideo") L("Trace on");
                // A section with no keys is reported and skipped before any flag is written to it.
                if (ini[depName].Count == 0)
                {
                    Trace.WriteLine("ERROR **** File Dependency.ini key not found => " + depName);
                    continue;
                }
                KeyDataCollection IniEntry = ini[depName];
                IniEntry["toDL"] = "False";
                IniEntry["toINS"] = "False";
                IniEntry["toINS2"] = "False";

                if (IniEntry.ContainsKey("Used"))
                {
                    if (!modeTest && IniEntry.ContainsKey("FTest"))
                    {
                        string myFTest = IniEntry["FTest"];
                        // {commonpf} is tried against both the 64-bit and the x86 Program Files
                        // folders. Either hit means the dependency is already installed.
                        if (myFTest.Contains("{commonpf}"))
                        {
                            if (File.Exists(myFTest.Replace("{commonpf}", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)))) continue;
                            if (File.Exists(myFTest.Replace("{commonpf}", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)))) continue;

                        }
                        else
                        {
                            if (File.Exists(myFTest)) continue;
                        }
                        // {AppDataLocal} is replaced with the local application data folder. A
                        // path that contains neither placeholder is tested as written.
                        if (myFTest.Contains("{AppDataLocal}"))
                        {
                            if (File.Exists(myFTest.Replace("{AppDataLocal}", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)))) continue;
                        }
                        else
                        {
                            if (File.Exists(myFTest)) continue;
                        }

                    }
                    string dispVC;
                    if (!modeTest && IniEntry.ContainsKey("VCTest"))
                    {
                        if (checkVC(IniEntry["VCTest"], out dispVC))
                        {
                            Trace.WriteLine("Check VCTest {0} True", IniEntry["VCTest"]);
                            continue;
                        }
                    }
                    if (!modeTest && IniEntry.ContainsKey("FTestX"))
                    {
                        // FTestX names a file relative to the System folder, for example "foo.dll"
                        // is checked as System\foo.dll.
                        string ftest = Environment.GetFolderPath(Environment.SpecialFolder.System);
                        bool ret = false;
                        if (File.Exists(ftest + @"\" + IniEntry["FTestX"]))
                        {
                            Trace.WriteLine("Check FTestX x64 {0} True", IniEntry["FTestX"]);
                            ret = true;
                        }

                        if (ret) continue;
                    }
                    if (!modeTest && IniEntry.ContainsKey("CheckDotNet"))
                    {
                        if (checkDotNet(IniEntry["CheckDotNet"])) continue;
                    }

                    if (!modeTest && IniEntry.ContainsKey("RegPath"))
                    {
                        // A RegPath entry without a RegKey is logged and skipped entirely, so it
                        // is never downloaded or installed.
                        if (!IniEntry.ContainsKey("RegKey"))
                        {
                            Trace.WriteLine("ERROR RegPath but no RegKey {0}", depName);
                            continue;
                        }
                        // The placeholder text stands for "absent" in both failure paths: the
                        // subkey is missing, the value is missing, or opening it throws. Any other
                        // value, even an empty one, counts as installed.
                        string regV = null;
                        try
                        {
                            RegistryKey RK = Registry.LocalMachine.OpenSubKey(IniEntry["RegPath"]);
                            if (RK != null)
                            {
                                regV = (string)RK.GetValue(IniEntry["RegKey"], "--- Existe pas ---");
                                RK.Close();
                            }
                            else regV = "--- Existe pas ---";

                        }
                        catch (Exception ex)
                        {
                            L(ex.Message);
                            regV = "--- Existe pas ---";
                        }

                        Trace.WriteLine("Check RegPath regV=" + regV);
                        if (regV != "--- Existe pas ---") { continue; }
                    }
                    // OpenSubKey returns null for a missing key, and calling Close on it throws.
                    // The catch therefore leaves regV at the absent placeholder, and only an
                    // existing HKCR key makes the entry count as installed.
                    if (!modeTest && IniEntry.ContainsKey("RegPathHKCR"))
                    {
                        string regV = "--- Existe pas ---";
                        try
                        {
                            Registry.ClassesRoot.OpenSubKey(IniEntry["RegPathHKCR"]).Close();
                            regV = "-- Exist --";
                        }
                        catch (Exception ex)
                        {
                            L(ex.Message);
                        }
                        Trace.WriteLine("Check RegPathHKCR regV=" + regV);
                        if (regV != "--- Existe pas ---") { continue; }
                    }
                    // toINS2 means "not found on the machine". toINS additionally requires
                    // Exec="True", meaning the file is run as an installer rather than only
                    // unpacked in doFinal.
                    IniEntry["toINS2"] = "True";
                    if (IniEntry["Exec"] == "True") IniEntry["toINS"] = "True";
                    string filePath = ini["RT"]["SrcZip_Path"] + @"\" + IniEntry["FileName"];
                    // In the DEP phase, a file already in SrcZip that is smaller than 90% of its
                    // Size (default 5000) is deleted so it gets downloaded again. With
                    // Size=1000000, anything under 900000 bytes is removed.
                    if (File.Exists(filePath) && phase == "DEP")
                    {
                        int size = 5000;
                        if (IniEntry.ContainsKey("Size")) size = Convert.ToInt32(IniEntry["Size"]);
                        if (new FileInfo(filePath).Length < size * 0.9)
                        {
                            Trace.WriteLine("Bad Size, delete :" + filePath + " expected :" + Convert.ToString(size));
                            File.Delete(filePath);
                        }
                    }
                    // DL picks up only entries with DL=Auto, MANUAL only those with DL=Manual, and
                    // DEP takes every missing file whatever its DL value.
                    if (!File.Exists(filePath))
                    {
                        if (IniEntry["DL"] == "Auto" && phase == "DL") { IniEntry["toDL"] = "True"; }
                        if (IniEntry["DL"] == "Manual" && phase == "MANUAL") { IniEntry["toDL"] = "True"; }
                        if (phase == "DEP") { IniEntry["toDL"] = "True"; }
                    }
                    if (IniEntry["toDL"] == "True") { listJobs.Add(IniEntry); nb++; }

                }
            }
            return nb;
        }

        //--------------------------------------------------------------------
        public static bool isDownload(KeyDataCollection iniEntry, int tick)
        {
            // Polls the user's Downloads folder for a file the browser is fetching. tick is a
            // counter supplied by the caller on each poll. The file is accepted only after it has
            // stopped growing for 8 ticks and is at least Size bytes (default 5000). It is then
            // copied into SrcZip and the tracking state is reset.
            string DLPath = (ini["RT"]["UserProfile"] + @"\Downloads\" + iniEntry["FileName"]);
            if (File.Exists(DLPath))
            {
                FileInfo FI = new FileInfo(DLPath);
                // First sighting starts tracking. For example, if the file is first seen at tick 3
                // with 2000000 bytes, ticks up to 10 return false. If it grows at tick 7, the
                // 8-tick wait restarts from 7.
                if (isDownloadSize == 0)
                {
                    isDownloadSize = FI.Length;
                    isDownloadStart = tick;
                }
                if (tick < (isDownloadStart + 8)) return false;
                if (FI.Length > isDownloadSize)
                {
                    isDownloadSize = FI.Length;
                    isDownloadStart = tick;
                    return false;
                }
                int size = 5000;
                if (iniEntry.ContainsKey("Size")) size = Convert.ToInt32(iniEntry["Size"]);
                // Unlike checkIfWgetOK, the full Size is required here, not 90% of it. A file that
                // is too short is deleted, and the next poll starts tracking again from
                // isDownloadSize.
                if (size <= 0 || FI.Length < size)
                {
                    File.Delete(DLPath);
                    return false;
                }
                // File.Copy without overwrite throws if SrcZip already holds a file of that name.
                // The copy in Downloads is left in place; doDeleteDownload removes it separately.
                File.Copy(DLPath, ini["RT"]["SrcZip_Path"] + @"\" + iniEntry["FileName"]);
                isDownloadSize = 0;
                isDownloadStart = 0;
                return true;

            }
            return false;
        }

        /*
         * doWGet ()
         */
        public static void doWget(KeyDataCollection iniEntry)
        {
            // Starts wget for one entry without waiting and returns at once. The caller must watch
            // myProcess for exit and then call checkIfWgetOK.
            if (iniEntry is null)
            {
                Trace.WriteLine("doWget a iniEntry null !! ");
                return;
            }
            if (myProcess != null)
            {
                Trace.WriteLine("doWget a process exist already !! ");
                return;
            }


            myIniEntry = iniEntry;
            myTypeProcess = "WGET";
            string filenm = iniEntry["FileName"];
            string urlf = iniEntry["Url"];

            // The output file name is quoted but the URL is not, so a URL containing spaces would
            // be split. --timeout=900 sets wget's network timeout in seconds, and -a appends
            // wget's messages to wget_log.txt in SrcZip, the working directory.
            string args = @"  --timeout=900 -a wget_log.txt -O " + "\"" + filenm + "\" " + urlf;

            string cmdPath = ini["RT"]["wget"];
            string Wdir = ini["RT"]["SrcZip_Path"];
            execCmd(cmdPath, args, false, Wdir);
        }

        /*
         * doExec()
         */
        public static void doExec(KeyDataCollection iniEntry)
        {
            // Launches the entry's file from SrcZip with its Opt arguments and does not wait.
            // Archives (.zip/.7z) are first extracted, with waiting, into a SrcZip subfolder named
            // after the archive, and the command then points inside that folder.
            string tmpPath = "";
            if (iniEntry is null)
            {
                Trace.WriteLine("doExec a iniEntry null !! ");
                return;
            }
            if (myProcess != null)
            {
                Trace.WriteLine("doExec a process exist already !! ");
                return;
            }

            string cmdPath = ini["RT"]["SrcZip_Path"] + @"\" + iniEntry["FileName"];
            string argsShell;
            if ((Path.GetExtension(cmdPath).ToLower() == ".zip") || (Path.GetExtension(cmdPath).ToLower() == ".7z"))
            {
                /* pour Unzip */
                string zipDirName = Path.GetFileNameWithoutExtension(iniEntry["FileName"]);
                cmdPath = ini["RT"]["SrcZip_Path"] + @"\" + zipDirName;
                tmpPath = cmdPath;
                // doUnzip runs through execCmd and so replaces myProcess. The null guard above has
                // already passed, so the execCmd below overwrites that slot again.
                doUnzip(iniEntry, cmdPath);

                // Without an ExecInZip key the command stays the extraction folder itself. With
                // one, a leading "*" means the rest is used as the full command; for example
                // "*C:\Tools\run.exe" runs that path. Without the "*", the name is relative to the
                // extraction folder, as in "setup.exe" giving SrcZip\name\setup.exe.
                string ExecInZip = "setup.exe";
                if (iniEntry.ContainsKey("ExecInZip"))
                {
                    ExecInZip = iniEntry["ExecInZip"];
                    if (ExecInZip.Substring(0, 1) == "*")
                    {
                        ExecInZip = ExecInZip.Substring(1);
                        cmdPath = ExecInZip;
                    }
                    else
                    {
                        cmdPath = cmdPath + @"\" + ExecInZip;
                    }
                }
            }
            argsShell = iniEntry["Opt"];
            myIniEntry = iniEntry;
            myTypeProcess = "EXEC";
            execCmd(cmdPath, argsShell, false, tmpPath);
            // The extraction folder is queued for deletion in doFinal; an empty tmpPath means no
            // archive was involved.
            if (tmpPath != "") dirToClean.Add(tmpPath);
        }
        /* doUnzip
         */
        public static void doUnzip(KeyDataCollection iniEntry, string destPath)
        {
            // Extracts the entry's archive from SrcZip into destPath with the archiver installed
            // under Program Files, and waits for it to finish. The archiver must already be
            // installed for any extraction step to work.
            string cmdBandizip = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\Bandizip\Bz.exe";
            string ziponlyName = iniEntry["FileName"];
            string srcZippath = Path.Combine(ini["RT"]["SrcZip_Path"], ziponlyName);
            // destPath is not quoted, so a destination containing spaces would be split. The
            // archive path is quoted.
            string argsShell = " x  -cp:932 -aoa -o:" + destPath + " \"" + srcZippath + "\"";
            string Wdir = destPath;

            execCmd(cmdBandizip, argsShell, true, Wdir);


        }
        /* doCmd a la voliet  
         */
        public static void doCmd(string cmdShell, string argsShell, string wdir)
        {
            // Runs a command line through CMD /C and waits. This is needed for built-ins such as
            // copy, xcopy and rmdir, for wildcards and for redirection such as ">file". cmdShell
            // and argsShell are joined with a single space and are not quoted.
            string cmdPath = "CMD";
            string argsCmd = "/C " + cmdShell + " " + argsShell;
            execShortCmd(cmdPath, argsCmd, wdir);
        }
        /// <summary>
        /// Opens the entry's Url through the shell, typically in the default browser, for files
        /// that must be downloaded by hand.
        /// </summary>
        public static void doWeb(KeyDataCollection iniEntry)
        {
            Process.Start(new ProcessStartInfo(iniEntry["Url"]) { UseShellExecute = true });
            return;

        }

        /// <summary>
        /// Removes the entry's file from the Downloads folder, if present, after isDownload has
        /// copied it into SrcZip.
        /// </summary>
        public static void doDeleteDownload(KeyDataCollection iniEntry)
        {
            string DLPath = (ini["RT"]["UserProfile"] + @"\Downloads\" + iniEntry["FileName"]);
            if (File.Exists(DLPath))
            {
                File.Delete(DLPath);
            }
        }

        /// <summary>
        /// Validates a wget result in SrcZip against the entry's Size. A missing Size converts to
        /// 0, which accepts any non-empty file. A positive Size needs at least 90%, for example
        /// Size=2000000 needs at least 1800000 bytes. Failing files are deleted so a retry starts
        /// clean.
        /// </summary>
        public static bool checkIfWgetOK(KeyDataCollection iniEntry)
        {
            if (iniEntry is null) return false;

            string tmpPath = ini["RT"]["SrcZip_Path"] + @"\" + iniEntry["FileName"];
            Trace.WriteLine("checkIfWgetOK " + tmpPath);
            if (File.Exists(tmpPath))
            {
                FileInfo FI = new FileInfo(tmpPath);
                int size = Convert.ToInt32(iniEntry["Size"]);
                if (size > 0)
                {
                    if (FI.Length >= size * 0.9) return true;
                }
                else if (size == 0)
                {
                    if (FI.Length > 0) return true;
                }
                File.Delete(tmpPath);

            }
            return false;
        }
        /// <summary>
        /// Starts cmd in the shared myProcess slot and either waits or returns immediately. Any
        /// start error is traced with its Win32 code if there is one, and myProcessStartErr is set;
        /// myProcess is not cleared.
        /// </summary>
        public static void execCmd(string cmd, string args, bool wait, string wdir = "")
        {
            myProcess = new();
            myProcessStartErr = false;
            try
            {
                Trace.WriteLine("execCmd cmd  :" + cmd);
                Trace.WriteLine("execCmd args :" + args);
                Trace.WriteLine("execCmd wdir :" + wdir);
                Trace.WriteLine($"execCmd wait :{wait}");
                myProcess.StartInfo.UseShellExecute = modeSHELL;
                myProcess.StartInfo.FileName = cmd;
                myProcess.StartInfo.Arguments = args;
                myProcess.StartInfo.CreateNoWindow = !modeDOS;
                myProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                if (wdir != "") myProcess.StartInfo.WorkingDirectory = wdir;

                if (wait)
                {
                    myProcess.Start();
                    if (myProcess != null) myProcess.WaitForExit();
                }
                else
                {
                    myProcess.Start();
                    Trace.WriteLine("Process started (no wait)...");
                }
            }
            catch (Exception err)
            {
                // NativeErrorCode is only read from Win32Exception, which Process.Start throws
                // when it cannot launch the file. Other exception types are logged with code 0.
                int nativeErrorCode = err is Win32Exception win32Err ? win32Err.NativeErrorCode : 0;
                Trace.WriteLine("execCmd = " + err.Message + " " + err.GetType().Name + " ErroCode =" + nativeErrorCode.ToString());
                myProcessStartErr = true;
                return;
            }
        }

        /// <summary>
        /// Same start settings as execCmd, but with a local Process that is always waited on and
        /// then closed. It never touches myProcess, so it can run while a download or installer
        /// occupies that slot.
        /// </summary>
        public static void execShortCmd(string cmd, string args, string wdir = "")
        {
            Process ProcessShort = new();
            try
            {
                Trace.WriteLine("execShortCmd cmd  :" + cmd);
                Trace.WriteLine("execShortCmd args :" + args);
                Trace.WriteLine("execShortCmd wdir :" + wdir);
                ProcessShort.StartInfo.UseShellExecute = modeSHELL;
                ProcessShort.StartInfo.FileName = cmd;
                ProcessShort.StartInfo.Arguments = args;
                ProcessShort.StartInfo.CreateNoWindow = !modeDOS;
                ProcessShort.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                if (wdir != "") ProcessShort.StartInfo.WorkingDirectory = wdir;
                ProcessShort.Start();
                if (ProcessShort != null) ProcessShort.WaitForExit();
            }
            catch (Exception err)
            {
                int nativeErrorCode = err is Win32Exception win32Err ? win32Err.NativeErrorCode : 0;
                Trace.WriteLine("execShortCmd err = " + err.Message + " " + err.GetType().Name + " ErroCode =" + nativeErrorCode.ToString());
            }

            if (ProcessShort != null) ProcessShort.Close();
        }

        /// <summary>
        /// Reads the dependency file relative to the current directory. The application must
        /// therefore start from the folder that holds Ressource, or the parser throws.
        /// </summary>
        public static void doLoad()
        {
            Trace.WriteLine("----------- doLoad ---------");
            var parser = new IniParser.FileIniDataParser();
            ini = parser.ReadFile("Ressource/Dependency.ini");
            Trace.WriteLine("Ini : " + ini["Dep_All"]["Version"]);

        }
        /// <summary>
        /// Builds the working-folder tree under MMD_Path and records each path in the RT section:
        /// the site folder, then SrcZip, bin and tmp inside it. It places the helper tools in bin
        /// and finally marks every Dep_All dependency and its Need chain as Used. getListJob relies
        /// on those Used flags, so this must run first.
        /// </summary>
        public static void doInitial()
        {
            ini.Sections.AddSection("RT");
            ini["RT"]["UserProfile"] = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

            string t = @"C:\MMD";
            ini["RT"]["MMD_Path"] = t;
            if (!Directory.Exists(t))
            {
                L("Create Directory :" + t);
                Directory.CreateDirectory(t);
            }

            t = ini["RT"]["MMD_Path"] + @"\_installer-site.example_";
            ini["RT"]["MMDfr_Path"] = t;
            if (!Directory.Exists(t))
            {
                L("Create Directory :" + t);
                Directory.CreateDirectory(t);
            }

            t = ini["RT"]["MMDfr_Path"] + @"\SrcZip";
            ini["RT"]["SrcZip_Path"] = t;
            if (!Directory.Exists(t))
            {
                L("Create Directory :" + t);
                Directory.CreateDirectory(t);
            }


            t = ini["RT"]["MMDfr_Path"] + @"\bin";
            ini["RT"]["bin_Path"] = t;
            if (!Directory.Exists(t))
            {
                L("Create Directory :" + t);
                Directory.CreateDirectory(t);
            }

            t = ini["RT"]["MMDfr_Path"] + @"\tmp";
            ini["RT"]["tmp_Path"] = t;
            if (!Directory.Exists(t))
            {
                L("Create Directory :" + t);
                Directory.CreateDirectory(t);
            }
            // wget.exe is copied only if absent, while the two check tools below are overwritten
            // on every run.
            if (!File.Exists(ini["RT"]["bin_Path"] + @"\wget.exe"))
            {
                File.Copy("Ressource/wget.exe", ini["RT"]["bin_Path"] + @"\wget.exe", true);
                L("Copy wget.exe");
            }

            ini["RT"]["wget"] = ini["RT"]["bin_Path"] + @"\wget.exe";

            File.Copy("Ressource/CheckDotNet.bat", ini["RT"]["bin_Path"] + @"\CheckDotNet.bat", true);
            File.Copy("Ressource/SearchUpdate.exe", ini["RT"]["bin_Path"] + @"\SearchUpdate.exe", true);

            Trace.WriteLine("--- Dump ini[ RT ] ---");
            foreach (var kd in ini["RT"])
            {
                Trace.WriteLine(kd.KeyName + " =" + kd.Value);
            }

            // setUsed is applied in Dep_All order, but because it recurses through Need,
            // dependencies listed later or not at all can be marked early.
            List<string> ordDep = getOrderedListOfDep();
            foreach (string s in ordDep)
            { setUsed(s); }

            Trace.WriteLine("----------- doInitial ---------");
        }


        //--------------------------------------------------------------------
        public static void createShortCut(string desc, string deskTopLink, string targetPath, string iconPath, char dst = 'D')
        {
            // dst 'O' places the link in Documents; any other value puts it on the desktop.
            // deskTopLink must already carry the .lnk extension. An empty iconPath leaves the
            // default icon.
            using (WindowsShortcut ws = new() { Path = targetPath, Description = desc, IconLocation = iconPath })
            {
                string pathLk;
                if (dst == 'O') pathLk = System.IO.Path.Join(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), deskTopLink);
                else pathLk = System.IO.Path.Join(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), deskTopLink);
                ws.Save(pathLk);
            }
        }
        /// <summary>
        /// Writes an Internet Shortcut file in INI format to the desktop, adding ".url" to the
        /// name, and overwrites any existing file of that name.
        /// </summary>
        public static void createUrlShortCut(string deskTopLink, string targetUrl, string iconPath)
        {
            using (StreamWriter writer = new StreamWriter(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) + "\\" + deskTopLink + ".url"))
            {
                writer.WriteLine("[InternetShortcut]");
                writer.WriteLine("URL=" + targetUrl);
                writer.WriteLine("IconIndex=0");
                writer.WriteLine("IconFile=" + iconPath);
                writer.WriteLine("InfoTip=Made by installer-site.example");
                writer.Flush();
            }
        }
        /// <summary>
        /// Pins a folder to Explorer's Quick Access through the Shell.Application COM object,
        /// created inside a PowerShell runspace. NameSpace returns nothing for a path that does not
        /// exist, and then nothing is pinned, although success is still logged. Any exception is
        /// traced, not rethrown.
        /// </summary>
        private static void AddFolderToQuickAccess(string pathToFolder)
        {
            try
            {
                using (Runspace runspace = RunspaceFactory.CreateRunspace())
                {
                    runspace.Open();

                    var quickAccessService = PowerShell.Create(runspace)
                        .AddCommand("New-Object")
                        .AddParameter("ComObject", "shell.application")
                        .Invoke()
                        .FirstOrDefault();

                    object folderNameSpace = quickAccessService?.Methods["NameSpace"]
                        .Invoke(pathToFolder);
                    // dynamic is used for late-bound access to the COM folder's Self item and its
                    // "pintohome" verb.
                    if (folderNameSpace != null) ((dynamic)folderNameSpace).Self.InvokeVerb("pintohome");
                }

                L("AddFolderToQuickAccess success !!!");
            }
            catch (Exception e)
            {
                Trace.TraceError("AddFolderToQuickAccess " + pathToFolder + " Error : " + e.Message);
            }

        }

        /// <summary>
        /// Moves a tool into bin in one of two ways. Without Move2BinSelect it copies the
        /// downloaded file itself from SrcZip, overwriting. With Move2BinSelect it uses the
        /// extracted folder SrcZip\&lt;archive name&gt;, which unZip must already have produced,
        /// and copies the selected path into bin only when that folder holds exactly one subfolder.
        /// </summary>
        public static void move2bin(string sectionName)
        {
            if (ini.Sections.ContainsSection(sectionName))
            {
                KeyDataCollection IniEntry = ini[sectionName];
                string Move2BinSelect = "";
                if (IniEntry.ContainsKey("Move2BinSelect"))
                {
                    Move2BinSelect = IniEntry["Move2BinSelect"];
                }
                string WDir_Path = ini["RT"]["bin_Path"];
                string dstPath = System.IO.Path.Join(WDir_Path, IniEntry["FileName"]);
                string srcPath = System.IO.Path.Join(ini["RT"]["SrcZip_Path"], IniEntry["FileName"]);
                if (Move2BinSelect == "" && File.Exists(srcPath))
                {
                    File.Copy(srcPath, dstPath, true);

                }
                if (Move2BinSelect != "")
                {
                    srcPath = System.IO.Path.Join(ini["RT"]["SrcZip_Path"], Path.GetFileNameWithoutExtension(IniEntry["FileName"]));
                    dirToClean.Add(srcPath);
                    dstPath = WDir_Path;
                    if (Directory.Exists(srcPath))
                    {
                        var ListFolderDir = Directory.EnumerateDirectories(srcPath);

                        // For example, tool.zip extracted to SrcZip\tool\tool-1.0\ with
                        // Move2BinSelect "bin\*.exe" copies SrcZip\tool\tool-1.0\bin\*.exe to bin.
                        // cmd's copy is used so wildcards work, but the paths are not quoted.
                        if (ListFolderDir.Count() == 1)
                        {
                            srcPath = ListFolderDir.ElementAt(0);
                            srcPath = Path.Combine(srcPath, Move2BinSelect);

                            doCmd("copy", "/Y " + srcPath + " " + dstPath, "");
                            return;
                        }
                    }
                }
            }
            else
            {
                Trace.TraceError("move2bin no section : " + sectionName);
            }
        }

        /// <summary>
        /// Extracts the section's archive into SrcZip\&lt;archive name without extension&gt; and
        /// returns that path, or "" when the section does not exist.
        /// </summary>
        public static string unZip(string sectionName)
        {
            if (ini.Sections.ContainsSection(sectionName))
            {
                KeyDataCollection IniEntry = ini[sectionName];
                string Extract_Path = System.IO.Path.Join(ini["RT"]["SrcZip_Path"], Path.GetFileNameWithoutExtension(IniEntry["FileName"]));
                doUnzip(IniEntry, Extract_Path);
                return Extract_Path;
            }
            else
            {
                Trace.TraceError("unZip no section : " + sectionName);
            }
            return "";
        }

        /// <summary>
        /// Creates a desktop shortcut. The target defaults to bin\FileName, or
        /// MMD_Path\ShortCutPath when given; the description is Title or ShortCutTitle; the link
        /// name is Short or ShortCutLink; the icon is MMD_Path\ShortCutIcon. Nothing is created
        /// when the target file is missing.
        /// </summary>
        public static void mkShortCut(string sectionName)
        {
            if (ini.Sections.ContainsSection(sectionName))
            {
                KeyDataCollection IniEntry = ini[sectionName];
                string dstPath = System.IO.Path.Join(ini["RT"]["bin_Path"], IniEntry["FileName"]);
                if (IniEntry.ContainsKey("ShortCutPath")) dstPath = System.IO.Path.Join(ini["RT"]["MMD_Path"], IniEntry["ShortCutPath"]);
                string desc = IniEntry["Title"];
                if (IniEntry.ContainsKey("ShortCutTitle")) desc = IniEntry["ShortCutTitle"];
                string pathLk = IniEntry["Short"];
                if (IniEntry.ContainsKey("ShortCutLink")) pathLk = IniEntry["ShortCutLink"];
                string pathIcon = "";
                if (IniEntry.ContainsKey("ShortCutIcon")) pathIcon = System.IO.Path.Join(ini["RT"]["MMD_Path"], IniEntry["ShortCutIcon"]);
                if (File.Exists(dstPath))
                {
                    createShortCut(desc, pathLk + ".lnk", dstPath, pathIcon, 'D');
                }
                else
                {
                    Trace.TraceError("mkShortCut no file on dstPath : " + dstPath);
                }
            }
            else
            {
                Trace.TraceError("mkShortCut no section : " + sectionName);
            }
        }
        //--------------------------------------------------------------------
        public static void doFinal()
        {

            // Final setup after downloads and installers have finished. Each step is gated by the
            // toINS2 or toINS flags from the last getListJob pass, and the steps run strictly in
            // order because later ones use folders and icons created by earlier ones. When the
            // archiver was installed, it is started, given two seconds, and then killed only if it
            // actually started.
            if (ini["Dep_Bandizip"]["toINS"] == "True")
            {
                execCmd(@"C:\Program Files\Bandizip\Bandizip.exe", "", false);
                Thread.Sleep(2000);
                if (myProcess != null && !myProcessStartErr) myProcess.Kill(false);
                // Clearing the slot lets later doWget or doExec calls pass their guard.
                myProcess = null;
                Thread.Sleep(500);
            }

            KeyDataCollection IniEntry = ini.Sections["Dep_BandizipSJ"];
            // Runs the Opt value of Dep_BandizipSJ as arguments to reg through CMD, so that
            // section must exist.
            doCmd("reg " + IniEntry["Opt"], "", "");
            myProcess = null;
            /*
             * Icons
             */
            string IconsPath = Path.Combine(ini["RT"]["MMDfr_Path"], "Icons");
            Directory.CreateDirectory(IconsPath);
            // The source is relative to the current directory, and cmd's copy expands the
            // wildcard. RT's Icons key is used by every shortcut below.
            string srcIcons = @"Images\*.ico";
            doCmd("copy", "/Y " + srcIcons + " " + IconsPath, "");
            ini["RT"]["Icons"] = IconsPath;
            /*
            * ffmpeg
            */
            if (ini["Dep_FFMpeg"]["toINS2"] == "True")
            {
                // The archive must be extracted before move2bin, which copies from the extracted
                // folder when Move2BinSelect is set.
                unZip("Dep_FFMpeg");
                move2bin("Dep_FFMpeg");
            }

            /*
            * ytdlp
            */
            if (ini["Dep_YtDlpGui"]["toINS2"] == "True")
            {
                move2bin("Dep_YtDlp");
                move2bin("Dep_YtDlpGui");
                unZip("Dep_Aria2");
                move2bin("Dep_Aria2");
                string copySrcPath = @"Ressource\yt-dlp-gui.yaml";
                string copyDstPath = ini["RT"]["bin_Path"];
                // The yaml file is copied only when bin has none, so an existing configuration is
                // kept on reinstall.
                if (!File.Exists(Path.Combine(copyDstPath, "yt-dlp-gui.yaml")))
                {
                    doCmd("copy", "/Y " + copySrcPath + " " + copyDstPath, "");
                }
            }
            mkShortCut("Dep_YtDlpGui");

            /*
             * MMD
             */
            string dir_MMD_En = "";
            IniEntry = ini["Dep_MMD_En"];
            string Mdir = IniEntry["Dir"];
            // Computed before the gate, because the shortcuts and the Quick Access pin below use
            // this path even when the package was not reinstalled.
            string MMD_En_Path = System.IO.Path.Combine(ini["RT"]["MMD_Path"], Mdir);

            if (ini["Dep_MMD_En"]["toINS2"] == "True")
            {
                string Extract_Path = ini["RT"]["MMD_Path"];
                // The archive is extracted directly into MMD_Path. Its top folder, named after the
                // archive, is then copied into MMD_Path\Dir and removed, so Dir may differ from
                // the archive's own folder name.
                doUnzip(IniEntry, Extract_Path);
                Directory.CreateDirectory(MMD_En_Path);
                string mmdZipDirName = Path.GetFileNameWithoutExtension(IniEntry["FileName"]);
                string srcFxCopy = System.IO.Path.Combine(Extract_Path, mmdZipDirName, "*.*");
                doCmd("xcopy", "/Y /E " + srcFxCopy + " " + MMD_En_Path, "");
                doCmd("rmdir", "/S /Q " + Path.Combine(Extract_Path, mmdZipDirName), "");




                // Prepares the UserFile tree: it creates _project, Effect and VideoDL and deletes
                // Wave with everything in it.
                string userFileDir = System.IO.Path.Combine(MMD_En_Path, @"UserFile\_project");
                Directory.CreateDirectory(userFileDir);
                userFileDir = System.IO.Path.Combine(MMD_En_Path, @"UserFile\Wave");
                if (Directory.Exists(userFileDir)) Directory.Delete(userFileDir, true);
                userFileDir = System.IO.Path.Combine(MMD_En_Path, @"UserFile\Effect");
                Directory.CreateDirectory(userFileDir);
                dir_MMD_En = userFileDir;
                userFileDir = System.IO.Path.Combine(MMD_En_Path, @"UserFile\VideoDL");
                Directory.CreateDirectory(userFileDir);

                IniEntry = ini["Dep_MME"];
                string zipDirName = Path.GetFileNameWithoutExtension(IniEntry["FileName"]);
                // Only the DLLs from the second package's top folder are copied into the same
                // installation folder; the rest of its extracted folder is then removed.
                doUnzip(IniEntry, Extract_Path);
                MMD_En_Path = System.IO.Path.Combine(ini["RT"]["MMD_Path"], Mdir);
                string srcFilesCopy = System.IO.Path.Combine(Extract_Path, zipDirName, "*.dll");

                doCmd("xcopy", "/Y /E " + srcFilesCopy + " " + MMD_En_Path, "");
                doCmd("rmdir", "/S /Q " + Path.Combine(Extract_Path, zipDirName), "");
            }

            /*Add to Favorite !*/
            AddFolderToQuickAccess(Path.Combine(MMD_En_Path, "UserFile"));
            /*
             * MikuDance-FR
             */
            createShortCut("MikuMikuDance v962 English", "MikuDance.lnk",
            MMD_En_Path + @"\MikuMikuDance.exe",
            ini["RT"]["Icons"] + @"\MikuDance_En.ico", 'D');

            createShortCut("Miku UserFile folder", "Miku UserFile.lnk",
            MMD_En_Path + @"\UserFile",
            ini["RT"]["Icons"] + @"\UserFile.ico", 'D');

            createShortCut("Miku UserFile folder", "Miku UserFile.lnk",
                MMD_En_Path + @"\UserFile",
            ini["RT"]["Icons"] + @"\UserFile.ico", 'O');

            createShortCut("Miku MMD folder", "Miku MMD.lnk",
            ini["RT"]["MMD_Path"],
            ini["RT"]["Icons"] + @"\MMD.ico", 'O');

            // The effect pack is extracted straight into UserFile\Effect, with the path rebuilt
            // from Dep_MMD_En's Dir so it does not depend on the branch above having run.
            if (ini["Dep_MikuEffectPack"]["toINS2"] == "True")
            {
                MMD_En_Path = System.IO.Path.Combine(ini["RT"]["MMD_Path"], ini["Dep_MMD_En"]["Dir"]);
                dir_MMD_En = System.IO.Path.Combine(MMD_En_Path, @"UserFile\Effect");
                doUnzip(ini["Dep_MikuEffectPack"], dir_MMD_En);
            }
            /*
            * PMX Editor
            */

            IniEntry = ini["Dep_PMX_En"];
            // The package is extracted into bin. Its content is moved into bin\Dir only when Dir
            // differs from the archive's own folder name; otherwise the extracted folder already
            // is the target.
            string pdir = IniEntry["Dir"];
            string PMX_Path = System.IO.Path.Combine(ini["RT"]["bin_Path"], pdir);
            if (ini["Dep_PMX_En"]["toINS2"] == "True")
            {
                string Extract_Path = ini["RT"]["bin_Path"];
                doUnzip(IniEntry, Extract_Path);
                string zipDirName = Path.GetFileNameWithoutExtension(IniEntry["FileName"]);
                string srcFilesCopy = System.IO.Path.Combine(Extract_Path, zipDirName, "*.*");
                if (PMX_Path != System.IO.Path.Combine(Extract_Path, zipDirName))
                {
                    Directory.CreateDirectory(PMX_Path);
                    doCmd("xcopy", "/Y /E \"" + srcFilesCopy + "\" " + PMX_Path, "");
                    doCmd("rmdir", "/S /Q \"" + Path.Combine(Extract_Path, zipDirName) + "\"", "");

                }

            }

            // mkShortCut checks that the target exists, so a missing editor only logs an error.
            mkShortCut("Dep_PMX_En");
            createUrlShortCut("MikuMikuDance_Fr", "https://installer-site.example", ini["RT"]["Icons"] + @"\MikuMikuDance_fr.ico");
            // Deletes each folder queued by doExec and move2bin, recursively, as the last step,
            // after every copy out of them is done.
            foreach (string s in dirToClean)
            {
                if (Directory.Exists(s)) Directory.Delete(s, true);
            }
        }



    }

}
