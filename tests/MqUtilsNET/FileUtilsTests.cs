/*
 * Checks three file-name helpers in one test. The first replaces characters a file name may not
 * hold, the second picks a free name by adding a counter in parentheses, and the third trims a
 * name to a character limit.
 */
using MqUtilsNET;
using System.Collections;
using System.IO;
using Xunit;

namespace Census.Tests.MqUtilsNETTests
{
    public class FileUtilsTests
    {
        [Fact]
        public void FileNamesAreMadeValidUniqueAndShort()
        {
            // Each ':', '/' and '?' becomes '_', and the trailing ". " is dropped.
            Assert.Equal("a_b_c_.txt", MqFileUtils.GetValidFileName("a:b/c?.txt. "));

            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "report.pdf");
            Assert.Equal(path, MqFileUtils.GetUniqueFileName(path));
            File.WriteAllText(path, "");
            File.WriteAllText(Path.Combine(folder, "report (1).pdf"), "");
            // Both report.pdf and report (1).pdf are taken, so the counter moves on to 2.
            Assert.Equal(Path.Combine(folder, "report (2).pdf"), MqFileUtils.GetUniqueFileName(path));
            Directory.Delete(folder, true);

            var reserved = new ArrayList();
            Assert.Equal("short.pdf", MqUtils.ShortenFilenameToCharLimit(20, "short.pdf", reserved));
            // The extension is kept and the stem is cut to fit: "a-very" is 6 characters plus
            // ".pdf" is 4, which makes 10.
            Assert.Equal("a-very.pdf", MqUtils.ShortenFilenameToCharLimit(10, "a-very-long-name.pdf", reserved));
            Assert.Equal("abc", MqUtils.ShortenFilenameToCharLimit(3, "abcdef.longext", reserved));
        }
    }
}
