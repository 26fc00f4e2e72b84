using System.IO;
using WeldaZa.Class;
using Xunit;

namespace WeldaZa.Tests
{
    public class LocalFileFolderTests
    {
        [Fact]
        public void PagePathsStayInsideTheFolder()
        {
            string strFolder = Path.Combine(Path.GetTempPath(), "WeldaZa");
            string strInside = Path.Combine(strFolder, "sign.png");

            // A file name and a full path inside the folder are taken, and the folder is made.
            Assert.Equal(strInside, LocalFileFolder.GetPathInside("sign.png"));
            Assert.Equal(strInside, LocalFileFolder.GetPathInside(strInside));
            Assert.True(Directory.Exists(strFolder));

            // A path elsewhere, or one that climbs out of the folder, is refused.
            string strIni = Path.Combine(Path.GetTempPath(), "WeldaZa.ini");
            Assert.Equal("", LocalFileFolder.GetPathInside(strIni));
            Assert.Equal("", LocalFileFolder.GetPathInside(Path.Combine("..", "WeldaZa.ini")));
            Assert.Equal("", LocalFileFolder.GetPathInside(Path.Combine("..", "WeldaZa2", "sign.png")));
        }
    }
}
