/*
 * Checks three helpers from Telmetra.Data: size and speed formatting, splitting a restore file set
 * into batches, and level filtering in Logger. Only the logger test touches disk, and it writes
 * into a fresh folder from World.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Telmetra.Data;
using Xunit;
using Api = Telmetra.Data.Api;

namespace Telmetra.Tests
{
    public class DataTests
    {
        [Fact]
        public void Formaters_SizeAndAverageSpeed()
        {
            Assert.Equal("512 B", Formaters.FormatSize(512));
            // 1536 is 1.5 × 1024, so sizes are in binary units with two decimals, while 512 stays
            // in plain bytes with no decimals.
            Assert.Equal("1.50 KB", Formaters.FormatSize(1536));
            Assert.Equal("3.00 GB", Formaters.FormatSize(3L << 30));
            // The speed is the mean of the queued samples: (1024 + 3072) / 2 = 2048 B/s, which
            // shows as 2.00 KB/s.
            Assert.Equal("2.00 KB/s", Formaters.FormatSpeed(new Queue<double>(new[] { 1024.0, 3072.0 })));
            Assert.Equal("0 B/s", Formaters.FormatSpeed(new Queue<double>()));
        }

        [Fact]
        public void SplitList_GivesEveryFileOnceInBatches_TheLastPartial()
        {
            var files = Enumerable.Range(0, 250).ToDictionary(i => "h" + i, i => new Api.RestoreFile { Hash = "h" + i, Size = i });

            List<List<Api.RestoreFile>> batches = ApiHelper.SplitList(files).ToList();

            // 250 files in batches of at most 100 give two full batches and a last one of 50. The
            // distinct count shows that no file is repeated or dropped.
            Assert.Equal(new[] { 100, 100, 50 }, batches.Select(b => b.Count));
            Assert.Equal(250, batches.SelectMany(b => b).Select(f => f.Hash).Distinct().Count());
        }

        [Fact]
        public void Logger_DropsCallsBelowItsLevel()
        {
            string path = Path.Combine(World.NewFolder(), "test.log");
            Logger log = new Logger();
            log.Open(path);
            log.SetLevel(Logger.LogType.warn);

            log.Info("dropped {0}", 1);
            log.Warn("kept {0}", 2);
            // Info is below the warn level, so only two lines are written. This call has no
            // arguments, and its braces must come out as given.
            log.Error("{kept} as given");
            log.Close();

            string[] lines = File.ReadAllLines(path);
            Assert.Equal(2, lines.Length);
            // Level names are padded to five characters, so "warn" is followed by two spaces and
            // "error" by one.
            Assert.EndsWith("warn  kept 2", lines[0]);
            Assert.EndsWith("error {kept} as given", lines[1]);
        }
    }
}
