/*
 * Builds a ticker folder with two dated day folders and checks that the snapshot loader picks the
 * later one. It also checks that the previous close and SMA values are parsed, and that the phase
 * is None when no bar file was written.
 */
using JalteTo.Core.Files;

namespace JalteTo.Core.Tests.Files;

public class TickerSnapshotLoaderTests
{
    [Fact]
    public void Load_reads_the_newest_day_folder_of_a_made_ticker()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        // Write puts a file under root/AAA/data/<yyyyMMdd>, which is the layout the loader scans.
        void Write(string day, string file, string text)
        {
            var dir = Path.Combine(root, "AAA", "data", day);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, file), text);
        }
        Write("20260102", "prev_close.csv", "Previous_Close\n90.00\n");
        Write("20260105", "prev_close.csv", "Previous_Close\n101.50\n");
        Write("20260105", "sma_data_day.csv", "Date,SMA20,SMA200\n2026-01-05,100.25,88.10\n");

        var snap = TickerSnapshotLoader.Load(root, "AAA");

        Assert.Equal("AAA", snap.Ticker);
        Assert.EndsWith("20260105", snap.DayFolder);
        Assert.Equal(101.50m, snap.PrevClose);
        Assert.Equal((100.25m, 88.10m), (snap.Sma20!.Value, snap.Sma200!.Value));
        Assert.Equal(PatternPhase.None, snap.Pattern.Phase);
    }
}
