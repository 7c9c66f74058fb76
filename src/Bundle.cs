using System.IO;

namespace DorbeTia
{
    // The files setup.exe carries inside itself, so that it is the one file that ships.
    internal static class Bundle
    {
        // Writes the embedded resource called name into folder, under the same name.
        public static void Unpack(string folder, string name)
        {
            using (var from = typeof(Bundle).Assembly.GetManifestResourceStream(name))
            using (var to = File.Create(Path.Combine(folder, name)))
                from.CopyTo(to);
        }
    }
}
