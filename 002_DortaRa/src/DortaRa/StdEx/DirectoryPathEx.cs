using System.IO;

namespace DortaRa.StdEx
{
    public static class DirectoryPathEx
    {
        /// <summary>
        /// The path without its last part, e.g. "root/xx" for "root/xx/file".
        /// </summary>
        public static string DeleteLastPathComponent(string path) => Path.GetDirectoryName(path);

        /// <summary>
        /// Copies the files of sourceDir into destDir, which is created if needed, replacing files
        /// of the same name; with copySubDirs the folders below are copied the same way.
        /// </summary>
        public static void DirectoryCopy(string sourceDir, string destDir, bool copySubDirs)
        {
            var source = new DirectoryInfo(sourceDir);
            Directory.CreateDirectory(destDir);
            foreach (var file in source.GetFiles())
                file.CopyTo(Path.Combine(destDir, file.Name), true);

            if (!copySubDirs)
                return;
            foreach (var dir in source.GetDirectories())
                DirectoryCopy(dir.FullName, Path.Combine(destDir, dir.Name), true);
        }
    }
}
