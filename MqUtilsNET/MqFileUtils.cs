using System.IO;
using System.Linq;

namespace MqUtilsNET
{
    /// <summary>
    /// File names as Windows allows them, whatever the system the product runs on.
    /// </summary>
    public static class MqFileUtils
    {
        private static readonly char[] INVALID_FILENAME_CHARS = "<>:\"/\\|?*".ToCharArray()
            .Concat(Enumerable.Range(0, 32).Select(c => (char)c)).ToArray();

        /// <summary>
        /// The path itself when no file or folder has it yet, else the first free
        /// "name (n).ext" beside it.
        /// </summary>
        public static string GetUniqueFileName(string path)
        {
            if (!File.Exists(path) && !Directory.Exists(path))
            {
                return path;
            }
            string folder = Path.GetDirectoryName(path) ?? "";
            string name = Path.GetFileNameWithoutExtension(path);
            string ext = Path.GetExtension(path);
            for (int i = 1; ; i++)
            {
                string candidate = Path.Combine(folder, name + " (" + i + ")" + ext);
                if (!File.Exists(candidate) && !Directory.Exists(candidate))
                {
                    return candidate;
                }
            }
        }

        /// <summary>
        /// Replaces each character Windows refuses in a file name by "_" and drops the trailing
        /// dots and blanks it ignores.
        /// </summary>
        public static string GetValidFileName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return name;
            }
            var chars = name.Select(c => INVALID_FILENAME_CHARS.Contains(c) ? '_' : c).ToArray();
            return new string(chars).TrimEnd('.', ' ');
        }
    }
}
