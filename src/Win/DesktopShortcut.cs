using System;
using System.IO;
using System.Text;

namespace FeiTi.Win
{
    /// <summary>自己写 .lnk 文件（MS-SHLLINK），不用 COM。</summary>
    public static class DesktopShortcut
    {
        public static string DesktopPath(string name)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), name + ".lnk");
        }

        /// <summary>Header, LinkInfo with the local path, StringData (description, working dir); false on any error.</summary>
        public static bool Create(string lnk, string target, string description)
        {
            try
            {
                var ms = new MemoryStream();
                var w = new BinaryWriter(ms);
                // ShellLinkHeader
                w.Write(0x4C);
                w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
                w.Write(0x02 | 0x04 | 0x10 | 0x80);          // HasLinkInfo | HasName | HasWorkingDir | IsUnicode
                w.Write(0x20);                                // FILE_ATTRIBUTE_ARCHIVE
                w.Write(new byte[24]);                        // creation, access, write times
                w.Write(0);                                   // file size
                w.Write(0);                                   // icon index
                w.Write(1);                                   // SW_SHOWNORMAL
                w.Write((short)0);                            // hotkey
                w.Write(new byte[10]);                        // reserved

                // LinkInfo: header (0x1C) + VolumeID (0x11) + LocalBasePath + CommonPathSuffix
                var path = Encoding.Default.GetBytes(target);
                const int volumeSize = 0x11;
                int basePathOffset = 0x1C + volumeSize;
                int suffixOffset = basePathOffset + path.Length + 1;
                w.Write(suffixOffset + 1);                    // LinkInfoSize
                w.Write(0x1C);                                // LinkInfoHeaderSize
                w.Write(1);                                   // VolumeIDAndLocalBasePath
                w.Write(0x1C);                                // VolumeIDOffset
                w.Write(basePathOffset);
                w.Write(0);                                   // CommonNetworkRelativeLinkOffset
                w.Write(suffixOffset);
                w.Write(volumeSize);
                w.Write(3);                                   // DRIVE_FIXED
                w.Write(0);                                   // serial number
                w.Write(0x10);                                // VolumeLabelOffset
                w.Write((byte)0);                             // empty label
                w.Write(path); w.Write((byte)0);
                w.Write((byte)0);                             // empty suffix

                WriteString(w, description ?? "");
                WriteString(w, Path.GetDirectoryName(target) ?? "");
                w.Write(0);                                   // TerminalBlock
                Directory.CreateDirectory(Path.GetDirectoryName(lnk));
                File.WriteAllBytes(lnk, ms.ToArray());
                return true;
            }
            catch { return false; }
        }

        static void WriteString(BinaryWriter w, string s)
        {
            w.Write((short)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }
    }
}
