/*
 * xUnit tests that drive ClassInstaller against a small INI catalog and the bundled one, then
 * check the lists, process settings, files and shortcuts it produces. Every test gets a fresh temp
 * directory holding a copy of Ressource, with HOME redirected into it. Parallel runs are turned
 * off because the tests change the process-wide current directory and HOME and share
 * ClassInstaller's static state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IniParser.Model;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Miku_Installer.Tests
{
    // Each test runs in a temp working directory holding a copy of the built Ressource/, with HOME inside it.
    // On Linux the code's C:\MMD\... paths are single file or folder names in that directory.
    public sealed class ClassInstallerTests : IDisposable
    {
        /// <summary>
        /// These paths must match the folders doInitial creates, as the Start test asserts.
        /// </summary>
        const string MMDfr = @"C:\MMD\_installer-site.example_";
        const string Bin = MMDfr + @"\bin";
        const string SrcZip = MMDfr + @"\SrcZip";
        /// <summary>
        /// In the catalog, Dep_Here is skipped through its FTest file, Dep_Tool has no Exec,
        /// Dep_Manual is a browser download, and Dep_Zip runs a command named with a leading
        /// asterisk.
        /// </summary>
        const string Tmp = MMDfr + @"\tmp";
        // Sections in another order than [Dep_All]; no VCTest (no registry here)
        const string Catalog = @"
[Dep_All]
Version=test
10=Dep_Zip
20=Dep_Here
30=Dep_Auto
40=Dep_Manual
50=Dep_Tool
[Dep_Here]
FileName=here.exe
FTest=present.txt
DL=Auto
Exec=True
[Dep_Auto]
FileName=auto.exe
Url=https://example.invalid/auto.exe
DL=Auto
Size=100
Exec=True
Opt=/S
[Dep_Manual]
FileName=manual.zip
Url=https://example.invalid/manual
DL=Manual
Size=100
Exec=True
ExecInZip=inst\setup.exe
[Dep_Zip]
FileName=star.7z
DL=Auto
Size=100
Exec=True
ExecInZip=*msiexec.exe
Opt=/i x.msi
[Dep_Tool]
FileName=tool.exe
DL=Auto
Size=100
";
        /// <summary>
        /// The old directory and HOME are saved so Dispose can restore them; xUnit builds a new
        /// instance, and so a new work folder, for each test.
        /// </summary>
        readonly string oldDir = Environment.CurrentDirectory;
        readonly string oldHome = Environment.GetEnvironmentVariable("HOME");
        readonly string work = Directory.CreateTempSubdirectory("miku").FullName;

        public ClassInstallerTests()
        {
            // Each test gets its own copy of Ressource, so Load can overwrite Dependency.ini
            // without touching the build output.
            Directory.CreateDirectory(Path.Combine(work, "Ressource"));
            foreach (string f in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Ressource")))
                File.Copy(f, Path.Combine(work, "Ressource", Path.GetFileName(f)));
            Directory.CreateDirectory(Path.Combine(work, "home"));
            Environment.SetEnvironmentVariable("HOME", Path.Combine(work, "home"));
            Directory.SetCurrentDirectory(work);
            // Clears a process a previous test may have left in the static field.
            ClassInstaller.myProcess = null;
        }

        public void Dispose()
        {
            // The working directory is moved out of work before the recursive delete removes it.
            Directory.SetCurrentDirectory(oldDir);
            Environment.SetEnvironmentVariable("HOME", oldHome);
            Directory.Delete(work, true);
        }

        static void Load(string catalog)
        {
            // A null catalog keeps the copied bundled Dependency.ini.
            if (catalog != null) File.WriteAllText("Ressource/Dependency.ini", catalog);
            ClassInstaller.doLoad();
            ClassInstaller.doInitial();
            // present.txt is written after doInitial and before any DEP pass, so Dep_Here's FTest
            // matches when the jobs are listed.
            File.WriteAllText("present.txt", "");
        }

        static List<KeyDataCollection> Jobs(string phase)
        {
            var list = new List<KeyDataCollection>();
            // Checks that getListJob returns the number of entries it added.
            Assert.Equal(ClassInstaller.getListJob(list, phase), list.Count);
            return list;
        }

        static string[] Names(IEnumerable<KeyDataCollection> list) => list.Select(k => k["FileName"]).ToArray();

        [Fact]
        public void Start_MakesTreeCopiesToolsAndMarksUsed()
        {
            ClassInstaller.doLoad();
            ClassInstaller.doInitial();

            foreach (string dir in new[] { @"C:\MMD", MMDfr, MMDfr + @"\SrcZip", Bin, MMDfr + @"\tmp" })
                Assert.True(Directory.Exists(dir), dir);
            foreach (string tool in new[] { "wget.exe", "CheckDotNet.bat", "SearchUpdate.exe" })
                Assert.True(File.Exists(Bin + @"\" + tool), tool);
            // Ordinal ordering puts the all-caps BANDIZIP name before the lowercase names.
            Assert.Equal(new[] {
                    "BANDIZIP-SETUP-STD-X64.EXE", "MMEv037x64.zip", "MikuEffectPack.zip", "MikuMikuDanceE_v932x64.zip",
                    "PmxEditor_0254e.zip", "aria2-1.37.0-win-64bit-build1.zip", "dxwebsetup.exe", "ffmpeg-release-essentials.zip",
                    "vc_redist.x64.exe", "vcredist_x64.exe", "windowsdesktop-runtime-win-x64.exe", "yt-dlp-gui.exe", "yt-dlp.exe" },
                ClassInstaller.getListUsed().Select(k => k["FileName"]).OrderBy(n => n, StringComparer.Ordinal));
        }

        [Fact]
        public void Dep_SkipsPresentDeletesShortCacheAndOrdersInstallers()
        {
            Load(Catalog);
            // With Size=100, the 89-byte auto.exe is deleted and listed again, while the 90-byte
            // tool.exe is kept.
            File.WriteAllBytes(SrcZip + @"\auto.exe", new byte[89]);
            File.WriteAllBytes(SrcZip + @"\tool.exe", new byte[90]);

            // The order follows the numbered keys of [Dep_All], not the order of the sections;
            // here.exe is absent because present.txt exists, and tool.exe because it has no Exec.
            Assert.Equal(new[] { "star.7z", "auto.exe", "manual.zip" }, Names(Jobs("DEP")));
            Assert.False(File.Exists(SrcZip + @"\auto.exe"));
            Assert.True(File.Exists(SrcZip + @"\tool.exe"));
            Assert.Equal(new[] { "star.7z", "auto.exe", "manual.zip" }, Names(ClassInstaller.getListToINS()));
            Assert.DoesNotContain(ClassInstaller.getListUsed(), k => k["toINS2"] == "True" && k["FileName"] == "here.exe");
        }

        [Fact]
        public void Download_ListsMissingAutoRunsWgetAndChecksSize()
        {
            Load(Catalog);
            // A 100-byte tool.exe is taken as already downloaded, and manual.zip is excluded
            // because its DL is Manual.
            File.WriteAllBytes(SrcZip + @"\tool.exe", new byte[100]);
            List<KeyDataCollection> jobs = Jobs("DL");
            Assert.Equal(new[] { "star.7z", "auto.exe" }, Names(jobs));

            ClassInstaller.doWget(jobs[1]);
            var start = ClassInstaller.myProcess.StartInfo;
            Assert.Equal(Bin + @"\wget.exe", start.FileName);
            Assert.EndsWith(" -O \"auto.exe\" https://example.invalid/auto.exe", start.Arguments);
            Assert.Equal(SrcZip, start.WorkingDirectory);
            Assert.Equal("WGET", ClassInstaller.myTypeProcess);

            // As in the DEP test, 90 bytes of 100 passes, while 89 bytes fails and the file is
            // deleted.
            File.WriteAllBytes(SrcZip + @"\auto.exe", new byte[90]);
            Assert.True(ClassInstaller.checkIfWgetOK(jobs[1]));
            Assert.True(File.Exists(SrcZip + @"\auto.exe"));
            File.WriteAllBytes(SrcZip + @"\star.7z", new byte[89]);
            Assert.False(ClassInstaller.checkIfWgetOK(jobs[0]));
            Assert.False(File.Exists(SrcZip + @"\star.7z"));
        }

        [Fact]
        public void Manual_ListsManualAndCopiesDownloadOnceStable()
        {
            Load(Catalog);
            List<KeyDataCollection> jobs = Jobs("MANUAL");
            Assert.Equal(new[] { "manual.zip" }, Names(jobs));
            string downloaded = Path.Combine(work, "home") + @"\Downloads\manual.zip";

            // A short file is refused at once; a full-size file first seen at tick 9 is still
            // refused at tick 16 and is accepted and copied into SrcZip at tick 17.
            File.WriteAllBytes(downloaded, new byte[50]);
            Assert.False(ClassInstaller.isDownload(jobs[0], 1));
            File.WriteAllBytes(downloaded, new byte[100]);
            Assert.False(ClassInstaller.isDownload(jobs[0], 9));
            Assert.False(ClassInstaller.isDownload(jobs[0], 16));
            Assert.False(File.Exists(SrcZip + @"\manual.zip"));
            Assert.True(ClassInstaller.isDownload(jobs[0], 17));
            Assert.True(File.Exists(SrcZip + @"\manual.zip"));

            // A short file is refused again, and by tick 28 the file in Downloads has been
            // deleted.
            File.WriteAllBytes(downloaded, new byte[99]);
            Assert.False(ClassInstaller.isDownload(jobs[0], 20));
            Assert.False(ClassInstaller.isDownload(jobs[0], 28));
            Assert.False(File.Exists(downloaded));
        }

        [Fact]
        public void Exec_RunsInstallerArchiveEntryOrCommand()
        {
            Load(Catalog);
            Jobs("DEP");
            List<KeyDataCollection> ins = ClassInstaller.getListToINS();

            // The myProcess field is reset between calls so each doExec result is checked on its
            // own.
            ClassInstaller.doExec(ins[1]);
            Assert.Equal(SrcZip + @"\auto.exe", ClassInstaller.myProcess.StartInfo.FileName);
            Assert.Equal("/S", ClassInstaller.myProcess.StartInfo.Arguments);
            Assert.Equal("EXEC", ClassInstaller.myTypeProcess);
            ClassInstaller.myProcess = null;
            ClassInstaller.doExec(ins[2]);
            // An ExecInZip path is resolved under a folder named after the archive without its
            // extension.
            Assert.Equal(SrcZip + @"\manual\inst\setup.exe", ClassInstaller.myProcess.StartInfo.FileName);
            ClassInstaller.myProcess = null;
            ClassInstaller.doExec(ins[0]);
            // An ExecInZip starting with an asterisk runs the named command directly, with Opt as
            // its arguments.
            Assert.Equal("msiexec.exe", ClassInstaller.myProcess.StartInfo.FileName);
            Assert.Equal("/i x.msi", ClassInstaller.myProcess.StartInfo.Arguments);
        }

        [Fact]
        public void Final_WritesDesktopDocumentsAndWebShortcuts()
        {
            string home = Path.Combine(work, "home");
            Directory.CreateDirectory(Path.Combine(home, "Desktop"));
            Directory.CreateDirectory(Path.Combine(home, "Documents"));
            // Renaming VCTest keys turns off the registry checks that cannot run here.
            Load(File.ReadAllText("Ressource/Dependency.ini").Replace("VCTest=", "NoVCTest="));
            Jobs("DEP");
            string wave = Path.Combine(@"C:\MMD", "MikuMikuDance_En", @"UserFile\Wave");
            Directory.CreateDirectory(wave);
            File.WriteAllText(Path.Combine(wave, "a.wav"), "");

            ClassInstaller.doFinal();

            // doFinal removes the Wave folder together with the file placed in it.
            Assert.False(Directory.Exists(wave));

            Assert.True(File.Exists(Path.Combine(home, "Desktop", "MikuDance.lnk")));
            Assert.True(File.Exists(Path.Combine(home, "Desktop", "Miku UserFile.lnk")));
            Assert.True(File.Exists(Path.Combine(home, "Documents", "Miku UserFile.lnk")));
            Assert.True(File.Exists(Path.Combine(home, "Documents", "Miku MMD.lnk")));
            Assert.Contains("URL=https://installer-site.example",
                File.ReadAllLines(Path.Combine(home, "Desktop") + @"\MikuMikuDance_Fr.url"));
        }

        [Fact]
        public void Checks_ReadUpdateCountAndDesktopRuntime()
        {
            Load(null);
            // On Linux these copy each tool from its flat file name to a path inside the Bin
            // folder.
            File.Copy(Bin + @"\SearchUpdate.exe", Path.Combine(Bin, "SearchUpdate.exe"));
            File.Copy(Bin + @"\CheckDotNet.bat", Path.Combine(Bin, "CheckDotNet.bat"));

            // checkUpdate reads the Count== line of update.txt: 2 gives true and 0 gives false.
            File.WriteAllText(Path.Combine(Tmp, "update.txt"), "Searching\nCount==2\n");
            Assert.True(ClassInstaller.checkUpdate());
            File.WriteAllText(Path.Combine(Tmp, "update.txt"), "Count==0\n");
            Assert.False(ClassInstaller.checkUpdate());

            File.WriteAllText(Path.Combine(Tmp, "dotnet.txt"), "Microsoft.NETCore.App 8.0.11 [x]\nMicrosoft.WindowsDesktop.App 8.0.11 [x]\n");
            Assert.True(ClassInstaller.checkDotNet("8.0"));
            // An 8.0 NETCore runtime alone is not enough; the WindowsDesktop runtime line decides
            // the result.
            File.WriteAllText(Path.Combine(Tmp, "dotnet.txt"), "Microsoft.NETCore.App 8.0.11 [x]\nMicrosoft.WindowsDesktop.App 6.0.36 [x]\n");
            Assert.False(ClassInstaller.checkDotNet("8.0"));
        }
    }
}
