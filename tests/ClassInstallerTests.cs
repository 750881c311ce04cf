using System;
using System.IO;
using System.Linq;
using Miku_Installer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Miku_Installer.Tests
{
    // Each test runs in a temp working directory holding a copy of the built Ressource/, with HOME inside it.
    // On Linux the code's C:\MMD\... paths are single file or folder names in that directory.
    public sealed class ClassInstallerTests : IDisposable
    {
        const string MMDfr = @"C:\MMD\_installer-site.example_";
        const string Bin = MMDfr + @"\bin";
        readonly string oldDir = Environment.CurrentDirectory;
        readonly string oldHome = Environment.GetEnvironmentVariable("HOME");
        readonly string work = Directory.CreateTempSubdirectory("miku").FullName;

        public ClassInstallerTests()
        {
            Directory.CreateDirectory(Path.Combine(work, "Ressource"));
            foreach (string f in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Ressource")))
                File.Copy(f, Path.Combine(work, "Ressource", Path.GetFileName(f)));
            Directory.CreateDirectory(Path.Combine(work, "home"));
            Environment.SetEnvironmentVariable("HOME", Path.Combine(work, "home"));
            Directory.SetCurrentDirectory(work);
            ClassInstaller.myProcess = null;
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(oldDir);
            Environment.SetEnvironmentVariable("HOME", oldHome);
            Directory.Delete(work, true);
        }

        [Fact]
        public void Start_MakesTreeCopiesToolsAndMarksUsed()
        {
            ClassInstaller.doLoad();
            ClassInstaller.doInitial();

            foreach (string dir in new[] { @"C:\MMD", MMDfr, MMDfr + @"\SrcZip", Bin, MMDfr + @"\tmp" })
                Assert.True(Directory.Exists(dir), dir);
            foreach (string tool in new[] { "wget.exe", "CheckDotNet.bat", "SearchUpdate.exe" })
                Assert.True(File.Exists(Bin + @"\" + tool), tool);
            Assert.Equal(new[] {
                    "BANDIZIP-SETUP-STD-X64.EXE", "MMEv037x64.zip", "MikuEffectPack.zip", "MikuMikuDanceE_v932x64.zip",
                    "PmxEditor_0254e.zip", "aria2-1.37.0-win-64bit-build1.zip", "dxwebsetup.exe", "ffmpeg-release-essentials.zip",
                    "vc_redist.x64.exe", "vcredist_x64.exe", "windowsdesktop-runtime-win-x64.exe", "yt-dlp-gui.exe", "yt-dlp.exe" },
                ClassInstaller.getListUsed().Select(k => k["FileName"]).OrderBy(n => n, StringComparer.Ordinal));
        }
    }
}
