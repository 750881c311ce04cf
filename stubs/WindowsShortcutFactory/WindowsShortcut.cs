// Stand-in for the NuGet package WindowsShortcutFactory (not served here): only the members that
// ClassInstaller.createShortCut calls. Save writes a real Shell Link file (.lnk, MS-SHLLINK).
using System;
using System.IO;
using System.Text;

namespace WindowsShortcutFactory
{
    public class WindowsShortcut : IDisposable
    {
        public string Path { get; set; }
        public string Description { get; set; }
        public string IconLocation { get; set; }

        public void Save(string path)
        {
            bool hasName = !string.IsNullOrEmpty(Description);
            bool hasIcon = !string.IsNullOrEmpty(IconLocation);
            // HasLinkInfo | IsUnicode, plus HasName and HasIconLocation
            uint flags = 0x02 | 0x80 | (hasName ? 0x04u : 0) | (hasIcon ? 0x40u : 0);
            string target = Path;

            using var w = new BinaryWriter(File.Create(path));
            // ShellLinkHeader
            w.Write(0x4C);
            w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
            w.Write(flags);
            w.Write(Directory.Exists(target) ? 0x10 : 0x80); // FILE_ATTRIBUTE_DIRECTORY or NORMAL
            w.Write(new byte[24]); // creation, access and write times
            w.Write(0); // file size
            w.Write(0); // icon index
            w.Write(1); // SW_SHOWNORMAL
            w.Write(new byte[12]); // hot key and reserved

            // LinkInfo: VolumeID, then the local base path in ANSI and Unicode
            byte[] ansiPath = Encoding.ASCII.GetBytes(target + "\0");
            byte[] unicodePath = Encoding.Unicode.GetBytes(target + "\0");
            const int headerSize = 0x24, volumeIdSize = 17;
            int basePath = headerSize + volumeIdSize, suffix = basePath + ansiPath.Length;
            int unicodeBasePath = suffix + 1, unicodeSuffix = unicodeBasePath + unicodePath.Length;
            w.Write(unicodeSuffix + 2);
            w.Write(headerSize);
            w.Write(1); // VolumeIDAndLocalBasePath
            w.Write(headerSize);
            w.Write(basePath);
            w.Write(0); // no CommonNetworkRelativeLink
            w.Write(suffix);
            w.Write(unicodeBasePath);
            w.Write(unicodeSuffix);
            w.Write(volumeIdSize);
            w.Write(3); // DRIVE_FIXED
            w.Write(0); // serial number
            w.Write(0x10); // empty volume label right after these fields
            w.Write((byte)0);
            w.Write(ansiPath);
            w.Write((byte)0);
            w.Write(unicodePath);
            w.Write((short)0);

            // StringData
            if (hasName) WriteString(w, Description);
            if (hasIcon) WriteString(w, IconLocation);
            w.Write(0); // TerminalBlock
        }

        static void WriteString(BinaryWriter w, string s)
        {
            w.Write((ushort)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }

        public void Dispose()
        {
        }
    }
}
