using System;
using System.IO;
using System.Text;

namespace DorbeTia
{
    // A shortcut file written by hand in the Shell Link binary format (MS-SHLLINK), with no COM, so it works anywhere.
    internal static class ShellLink
    {
        const int HasLinkInfo = 0x2, HasName = 0x4, IsUnicode = 0x80;

        // The header, a LinkInfo that holds the target's local path, and the description as NAME_STRING.
        public static void Save(string file, string target, string description)
        {
            var path = Encoding.Default.GetBytes(target + "\0");
            const int headerSize = 0x1C, volumeSize = 0x11;
            int pathAt = headerSize + volumeSize, suffixAt = pathAt + path.Length;

            using (var w = new BinaryWriter(File.Create(file)))
            {
                // ShellLinkHeader: 76 bytes, of which times, size, icon, hot key and the reserved fields stay zero.
                w.Write(0x4C);
                w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
                w.Write(HasLinkInfo | HasName | IsUnicode);
                w.Write(new byte[36]);
                w.Write(1);             // ShowCommand: SW_SHOWNORMAL
                w.Write(new byte[12]);

                // LinkInfo with VolumeIDAndLocalBasePath: a fixed drive with no label, then the path and an empty suffix.
                w.Write(suffixAt + 1);
                w.Write(headerSize);
                w.Write(1);
                w.Write(headerSize);
                w.Write(pathAt);
                w.Write(0);
                w.Write(suffixAt);
                w.Write(volumeSize);
                w.Write(3);             // DRIVE_FIXED
                w.Write(0);
                w.Write(0x10);
                w.Write((byte)0);
                w.Write(path);
                w.Write((byte)0);

                // NAME_STRING, counted in UTF-16 characters, then the terminal block of ExtraData.
                w.Write((ushort)description.Length);
                w.Write(Encoding.Unicode.GetBytes(description));
                w.Write(0);
            }
        }
    }
}
