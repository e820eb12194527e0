/*
 * Checks that Utility.CreateEmptyFile makes a file of exactly the requested length, 1000 bytes, at
 * a random temp path that is deleted afterwards.
 */
using System.IO;
using Xunit;

namespace BreakpointTransmission.Service.Tests {
    public class UtilityTests {
        [Fact]
        public void CreateEmptyFileMakesAFileOfTheGivenSize() {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            try {
                Utility.CreateEmptyFile(path, 1000);
                Assert.Equal(1000, new FileInfo(path).Length);
            } finally {
                File.Delete(path);
            }
        }
    }
}
