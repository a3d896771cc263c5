using System.Collections;
using System.IO;

namespace MqUtilsNET
{
    public static class MqUtils
    {
        /// <summary>
        /// Cuts a file name to at most limit characters, keeping its extension when there is room
        /// for it. The caller tells clashes with reservedNames apart (it adds a number).
        /// </summary>
        public static string ShortenFilenameToCharLimit(int limit, string name, ArrayList reservedNames)
        {
            if (name == null || name.Length <= limit)
            {
                return name;
            }
            if (limit <= 0)
            {
                return "";
            }
            string ext = Path.GetExtension(name);
            if (ext.Length >= limit)
            {
                return name.Substring(0, limit);
            }
            string baseName = Path.GetFileNameWithoutExtension(name);
            return baseName.Substring(0, limit - ext.Length) + ext;
        }
    }
}
