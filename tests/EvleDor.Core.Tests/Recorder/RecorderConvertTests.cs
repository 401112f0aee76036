/*
 * Runs the recorder exe in convert mode and checks that each argument or file fault gives its own
 * exit code before any decoding is tried.
 */
using System.IO;
using Xunit;

namespace EvleDor.Core.Tests.Recorder
{
    public class RecorderConvertTests
    {
        [Fact]
        public void ConvertChecksItsArgumentsAndFilesBeforeDecoding()
        {
            using var temp = new TempDir();
            string dir = temp.Path;
            string media = Path.Combine(dir, "call.m4a");
            File.WriteAllBytes(media, new byte[64]);
            string notADir = Path.Combine(dir, "file");
            File.WriteAllText(notADir, "");

            // An output name is missing.
            Assert.Equal(2, RecorderExe.Run("convert", media).Code);
            // The input file does not exist.
            Assert.Equal(3, RecorderExe.Run("convert", Path.Combine(dir, "gone.m4a"), dir).Code);
            // The output would lie under a file.
            Assert.Equal(5, RecorderExe.Run("convert", media, Path.Combine(notADir, "meeting")).Code);
            // Decoding needs Windows Media Foundation, which is not here.
            var run = RecorderExe.Run("convert", media, Path.Combine(dir, "meeting"));
            // Valid arguments reach decoding, which fails with code 4, a decode: message on stderr
            // and nothing on stdout.
            Assert.Equal(4, run.Code);
            Assert.StartsWith("decode:", run.Err);
            Assert.Equal("", run.Out);
        }
    }
}
