using System.IO;

namespace DortaRa.StdEx
{
    public static class DirectoryPathEx
    {
        /// <summary>
        /// The path without its last component: "root/xx/file" gives "root/xx".
        /// </summary>
        public static string DeleteLastPathComponent(string path)
        {
            return Path.GetDirectoryName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        }

        /// <summary>
        /// Copies the files of src into dest, which is created if missing; files already in dest
        /// are overwritten. With copySubDirs the subdirectories are copied the same way.
        /// </summary>
        public static void DirectoryCopy(string src, string dest, bool copySubDirs)
        {
            var dir = new DirectoryInfo(src);
            Directory.CreateDirectory(dest);
            foreach (var file in dir.GetFiles())
            {
                file.CopyTo(Path.Combine(dest, file.Name), true);
            }

            if (copySubDirs)
            {
                foreach (var sub in dir.GetDirectories())
                {
                    DirectoryCopy(sub.FullName, Path.Combine(dest, sub.Name), true);
                }
            }
        }
    }
}
