/*
 * Builds one snapshot of a ticker's market, indicator, rating, correlation, earnings and news data
 * from many per-ticker CSV files, which TickerDayFiles locates and SimpleCsv parses. Load reads
 * the separate single-purpose files first and then lets rows of horizon_daily.csv, looked up by
 * id, override most of those values when present. Each group of values also records the source
 * file's name and last-write time through Stamp. A replay day turns off the current-price and
 * intraday-bar reads, points the daily file at that day's folder and cuts the cycle bars before
 * that day. ResolveRoot picks which of several data roots to pass into Load.
 */
using System.Globalization;
using JalteTo.Core.Historical;
using JalteTo.Core.Market;

namespace JalteTo.Core.Files;

/// <summary>Builds <see cref="TickerSnapshot"/> from ticker files.</summary>
public static class TickerSnapshotLoader
{
    /// <summary>
    /// Fills local values source by source, and later sources win where they supply a value. The
    /// order is: prev_close, sma, indicators, sector RS, RSI, weekly horizon, profile, analysis,
    /// current price, then horizon_daily overrides, the M7 target, weekly horizon ratings, intraday
    /// bars, correlation fallback, new listing and earnings. Favorites only decide the Favorite
    /// flag, intervalMinutes only reaches SessionBars.Prepare, and replayDay only changes the
    /// price, daily-file, bar and cycle steps.
    /// </summary>
    public static TickerSnapshot Load(
        string dataRoot,
        string ticker,
        IReadOnlySet<string>? favorites = null,
        int? intervalMinutes = null,
        DateOnly? replayDay = null)
    {
        // The day folder is passed on to the week-file, analysis and historical-file lookups
        // below, so they resolve relative to the same day.
        var day = TickerDayFiles.FindLatestDayFolder(dataRoot, ticker);

        // Every value starts as null and stays null when its file is missing, has no rows, or
        // lacks the column.
        decimal? prevClose = null;
        decimal? sma20 = null;
        decimal? sma200 = null;
        decimal? freqS1 = null;
        decimal? freqS2 = null;
        decimal? fibFreq = null;
        string? rsColor = null;
        decimal? rsValue = null;
        string? sectorIndustry = null;
        decimal? rsi = null;
        decimal? rsiPrev = null;
        var rsiCount = 0;
        decimal? vah = null;
        decimal? val = null;
        decimal? poc = null;

        var prevPath = TickerDayFiles.FindLatestFile(dataRoot, ticker, "prev_close.csv");
        var prevRows = SimpleCsv.ReadRows(prevPath);
        // Only the last row is read, as the latest value, under either accepted column name.
        if (prevRows.Count > 0)
        {
            prevClose = SimpleCsv.Num(prevRows[^1], "Previous_Close", "Prev_Close");
        }

        var smaPath = TickerDayFiles.FindLatestFile(dataRoot, ticker, "sma_data_day.csv");
        var smaRows = SimpleCsv.ReadRows(smaPath);
        if (smaRows.Count > 0)
        {
            sma20 = SimpleCsv.Num(smaRows[^1], "SMA20");
            sma200 = SimpleCsv.Num(smaRows[^1], "SMA200");
        }

        var indPath = TickerDayFiles.FindLatestFile(dataRoot, ticker, "data_indicators.csv");
        var indRows = SimpleCsv.ReadRows(indPath);
        if (indRows.Count > 0)
        {
            freqS1 = SimpleCsv.Num(indRows[^1], "Freq_S1");
            freqS2 = SimpleCsv.Num(indRows[^1], "Freq_S2");
            fibFreq = SimpleCsv.Num(indRows[^1], "Fib_Freq");
            // data_indicators.csv supplies the previous close only when prev_close.csv gave none.
            if (prevClose is null)
                prevClose = SimpleCsv.Num(indRows[^1], "Prev_Close");
        }

        DateTime? sectorAt = null;
        string? sectorFile = null;
        var rsPath = TickerDayFiles.FindLatestFile(dataRoot, ticker, "sector_rs.csv");
        var rsRows = SimpleCsv.ReadRows(rsPath);
        // The sector stamp is taken only when the file has rows, so an empty file leaves both
        // sectorAt and sectorFile null.
        if (rsRows.Count > 0)
        {
            var stamp = Stamp(rsPath);
            sectorAt = stamp.At;
            sectorFile = stamp.File;
            rsColor = SimpleCsv.Text(rsRows[^1], "color");
            rsValue = SimpleCsv.Num(rsRows[^1], "rs_value");
            sectorIndustry = SimpleCsv.Text(rsRows[^1], "industry");
        }

        var techPath = TickerDayFiles.FindLatestFile(dataRoot, ticker, "technical_indicators.csv");
        // TryRsi fails when no row has a numeric RSI, and then current_data.csv is tried instead.
        // rsiCount ends up as the row count of whichever file was read last, including rows that
        // have no RSI.
        if (!TryRsi(SimpleCsv.ReadRows(techPath), out rsi, out rsiPrev, out rsiCount))
        {
            var curPath = TickerDayFiles.FindLatestFile(dataRoot, ticker, "current_data.csv");
            TryRsi(SimpleCsv.ReadRows(curPath), out rsi, out rsiPrev, out rsiCount);
        }

        // The case-insensitive keys let the correlation fallback further down test for "C1", "C3"
        // and "C5" regardless of case.
        var correlations = new Dictionary<string, CorrelationRow>(StringComparer.OrdinalIgnoreCase);

        var weeklyHorizon = TickerDayFiles.FindLatestWeekFile(dataRoot, ticker, "horizon_historical.csv", day, alsoTickerRoot: true);
        var weeklyRows = SimpleCsv.ReadRows(weeklyHorizon);
        DateTime? horizonAt = null;
        string? horizonFile = null;
        DateTime? profileAt = null;
        string? profileFile = null;
        // The historical and profile stamps both start from this file. The profile stamp can later
        // be replaced by 70_percent.csv or by horizon_daily.csv.
        if (weeklyRows.Count > 0)
        {
            var stamp = Stamp(weeklyHorizon);
            horizonAt = stamp.At;
            horizonFile = stamp.File;
            profileAt = horizonAt;
            profileFile = horizonFile;
        }

        // VA, VL and WC rows fill vah, val and poc only when their value parses as a number, and a
        // later row with the same id overwrites an earlier one. A VA row with non-numeric text
        // falls through to the C-check and is dropped.
        foreach (var row in weeklyRows)
        {
            var id = SimpleCsv.Text(row, "id");
            if (string.IsNullOrWhiteSpace(id)) continue;

            var value = SimpleCsv.Num(row, "value");

            if (id.Equals("VA", StringComparison.OrdinalIgnoreCase) && value is not null)
            {
                vah = value;
                continue;
            }
            if (id.Equals("VL", StringComparison.OrdinalIgnoreCase) && value is not null)
            {
                val = value;
                continue;
            }
            if (id.Equals("WC", StringComparison.OrdinalIgnoreCase) && value is not null)
            {
                poc = value;
                continue;
            }
            // This pattern compares case-sensitively, unlike the Equals calls above, so only the
            // exact ids C1, C3 and C5 are kept as correlations.
            if (id is not ("C1" or "C3" or "C5"))
                continue;

            var displayValue = SimpleCsv.Text(row, "value");
            if (displayValue is null) continue;

            correlations[id] = new CorrelationRow
            {
                Id = id,
                Metric = SimpleCsv.Text(row, "metric"),
                Value = displayValue,
                Color = SimpleCsv.Text(row, "color"),
            };
        }
        // ??= fills only the missing levels. The profile stamp still moves to 70_percent.csv
        // whenever that file has rows, even if only one level was missing.
        if (vah is null || val is null || poc is null)
        {
            var profilePath = TickerDayFiles.FindLatestFile(dataRoot, ticker, "70_percent.csv");
            var profileRows = SimpleCsv.ReadRows(profilePath);
            if (profileRows.Count > 0)
            {
                var stamp = Stamp(profilePath);
                profileAt = stamp.At;
                profileFile = stamp.File;
                vah ??= SimpleCsv.Num(profileRows[^1], "VAH");
                val ??= SimpleCsv.Num(profileRows[^1], "VAL");
                poc ??= SimpleCsv.Num(profileRows[^1], "POC");
            }
        }

        var ratings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var analysisRows = new Dictionary<string, AnalysisRow>(StringComparer.OrdinalIgnoreCase);
        var analysisPath = TickerDayFiles.FindAnalysisPath(dataRoot, ticker, day);
        DateTime? weeklyAt = null;
        string? weeklyFile = null;
        if (analysisPath is not null)
        {
            var stamp = Stamp(analysisPath);
            weeklyAt = stamp.At;
            weeklyFile = stamp.File;
            foreach (var row in SimpleCsv.ReadRows(analysisPath))
            {
                // Rows without an ID are skipped, and a repeated ID replaces the earlier row in
                // both dictionaries.
                var id = SimpleCsv.Text(row, "ID");
                if (id is null) continue;
                var item = new AnalysisRow
                {
                    Id = id,
                    Metric = SimpleCsv.Text(row, "Metric"),
                    Value = SimpleCsv.Text(row, "Value"),
                    Rating = SimpleCsv.Text(row, "Rating"),
                    BasicRating = SimpleCsv.Text(row, "Basic_Rating"),
                    Trend = SimpleCsv.Text(row, "Trend"),
                    VsIndustry = SimpleCsv.Text(row, "vs_Industry"),
                };
                analysisRows[id] = item;
                // The basic rating is preferred. The full rating is used only when Basic_Rating is
                // absent.
                var basic = item.BasicRating ?? item.Rating;
                if (basic is not null)
                    ratings[id] = basic;
            }
        }

        decimal? target = null;
        decimal? lastPrice = null;
        string? lastSource = null;
        // In replay mode no current price file is read, so lastPrice can only come from the daily
        // PX row further down.
        var priceRows = replayDay is not null
            ? []
            : SimpleCsv.ReadRows(TickerDayFiles.FindLatestFile(dataRoot, ticker, "currentprice.csv"));
        if (priceRows.Count > 0)
        {
            lastPrice = SimpleCsv.Num(priceRows[^1], "Current_Price", "Close", "Adj_Close");
            // A price row without a Source column is labelled "file".
            lastSource = SimpleCsv.Text(priceRows[^1], "Source") ?? "file";
        }

        // The replay day is formatted as yyyyMMdd to name a folder under ticker/data. If that file
        // does not exist, the general search below runs instead.
        var dailyPath = replayDay is { } rd
            ? Path.Combine(dataRoot, ticker, "data", rd.ToString("yyyyMMdd", CultureInfo.InvariantCulture), "horizon_daily.csv")
            : null;
        // NewestExisting keeps the candidate with the latest write time, skips null or missing
        // paths, and on a tie prefers the candidate listed later.
        if (dailyPath is null || !File.Exists(dailyPath))
        {
            dailyPath = NewestExisting([
                Path.Combine(dataRoot, ticker, "horizon_daily.csv"),
                TickerDayFiles.FindLatestFile(dataRoot, ticker, "horizon_daily.csv"),
                TickerDayFiles.FindLatestWeekFile(dataRoot, ticker, "horizon_daily.csv", day, alsoTickerRoot: false),
            ]);
        }
        var horizonDaily = SimpleCsv.ReadRows(dailyPath);
        decimal? dailyClose = null;
        DateOnly? dailyCloseDate = null;
        DateTime? dailyAt;
        string? dailyFile;
        // When the daily file is empty or missing, the indicator stamp falls back to the SMA file,
        // which can itself be null.
        if (horizonDaily.Count > 0)
        {
            var stamp = Stamp(dailyPath);
            dailyAt = stamp.At;
            dailyFile = stamp.File;
        }
        else
        {
            var stamp = Stamp(smaPath);
            dailyAt = stamp.At;
            dailyFile = stamp.File;
        }

        // Each daily override uses ?? so the earlier file's value is kept when the daily file has
        // no row with that id or the value is not numeric.
        prevClose = IdValue(horizonDaily, "PREV") ?? prevClose;
        dailyClose = IdValue(horizonDaily, "PX");
        // PXD must be exactly yyyy-MM-dd. A missing row becomes "" and fails the parse, which
        // leaves the date null.
        dailyCloseDate = DateOnly.TryParseExact(
            IdText(horizonDaily, "PXD") ?? "",
            "yyyy-MM-dd",
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out var px) ? px : null;
        sma20 = IdValue(horizonDaily, "SM20") ?? sma20;
        sma200 = IdValue(horizonDaily, "SM200") ?? sma200;
        // A numeric RS row replaces all three RSI fields together, so rsiPrev becomes null when no
        // RSP row exists. The bar count comes from RS, then PX, then 0, and the int cast
        // truncates, for example 14.9 becomes 14.
        if (IdValue(horizonDaily, "RS") is { } rs)
        {
            rsi = rs;
            rsiPrev = IdValue(horizonDaily, "RSP");
            rsiCount = (int)(IdNumber(horizonDaily, "RS", "bars")
                ?? IdNumber(horizonDaily, "PX", "bars") ?? 0);
        }

        freqS1 = IdValue(horizonDaily, "BR1") ?? freqS1;
        freqS2 = IdValue(horizonDaily, "BR2") ?? freqS2;
        fibFreq = IdValue(horizonDaily, "BRF") ?? fibFreq;
        // An SR row moves the sector source to the daily file. The color from sector_rs.csv is
        // cleared because it is not read from there, and the industry is replaced only when the
        // SECT value is non-empty.
        if (IdValue(horizonDaily, "SR") is { } sr)
        {
            rsValue = sr;
            rsColor = null;
            sectorAt = Stamp(dailyPath).At;
            sectorFile = Stamp(dailyPath).File;
            var sec = IdText(horizonDaily, "SECT");
            sectorIndustry = string.IsNullOrEmpty(sec) ? sectorIndustry : sec;
        }

        // VA and VL must both be numeric to switch the profile to the daily file. WC is optional
        // and otherwise keeps the earlier poc.
        if (IdValue(horizonDaily, "VA") is { } va && IdValue(horizonDaily, "VL") is { } vl)
        {
            vah = va;
            val = vl;
            profileAt = Stamp(dailyPath).At;
            profileFile = Stamp(dailyPath).File;
            poc = IdValue(horizonDaily, "WC") ?? poc;
        }

        DateTime? target7At = null;
        string? target7File = null;
        // The M7 target comes from the daily file first and otherwise from daily_indicators.csv.
        // The target stamp follows whichever file supplied it and stays null when neither did.
        target = IdValue(horizonDaily, "M7");
        if (target is not null)
        {
            var stamp = Stamp(dailyPath);
            target7At = stamp.At;
            target7File = stamp.File;
        }
        else
        {
            var dailyIndicators = TickerDayFiles.FindLatestFile(dataRoot, ticker, "daily_indicators.csv");
            target = IdValue(SimpleCsv.ReadRows(dailyIndicators), "M7");
            if (target is not null)
            {
                var stamp = Stamp(dailyIndicators);
                target7At = stamp.At;
                target7File = stamp.File;
            }
        }

        // The daily PX close becomes the last price only when currentprice.csv gave none, which is
        // always the case in replay mode.
        if (lastPrice is null)
        {
            var dailyPx = IdValue(horizonDaily, "PX");
            if (dailyPx is not null)
            {
                lastPrice = dailyPx;
                lastSource = "daily close";
            }
        }

        var weeklyHorizonPath = NewestExisting([
            Path.Combine(dataRoot, ticker, "horizon_weekly.csv"),
            TickerDayFiles.FindLatestWeekFile(dataRoot, ticker, "horizon_weekly.csv", day, alsoTickerRoot: false),
        ]);
        var weeklyHorizonRows = SimpleCsv.ReadRows(weeklyHorizonPath);
        // The weekly stamp set from the analysis file is replaced whenever the weekly horizon file
        // has rows.
        if (weeklyHorizonRows.Count > 0)
        {
            var stamp = Stamp(weeklyHorizonPath);
            weeklyAt = stamp.At;
            weeklyFile = stamp.File;
        }

        foreach (var row in weeklyHorizonRows)
        {
            var id = SimpleCsv.Text(row, "id");
            // An id is kept only if its first letter is R, E, M or S and its second character is a
            // digit. For example, "R1" and "S12" pass, while "RS" and "X1" are skipped.
            if (id is null || id.Length < 2 || "REMS".IndexOf(id[0]) < 0 || !char.IsDigit(id[1])) continue;
            var note = SimpleCsv.Text(row, "note") ?? "";
            var sep = note.IndexOf('|');
            // The rating is the trimmed text before the first '|'. For example, the note "4 Buy |
            // extra" gives the rating "4 Buy" and the basic rating "4", while a note not starting
            // with a digit gives no basic rating.
            var rating = (sep >= 0 ? note[..sep] : note).Trim();
            var item = new AnalysisRow
            {
                Id = id,
                Metric = SimpleCsv.Text(row, "metric"),
                Value = SimpleCsv.Text(row, "value"),
                Rating = rating.Length > 0 ? rating : null,
                BasicRating = rating.Length > 0 && char.IsDigit(rating[0]) ? rating[..1] : null,
                Trend = "-",
                VsIndustry = "-",
            };
            // Rows here replace analysis-file rows that have the same id, case-insensitively, and
            // their ratings too.
            analysisRows[id] = item;
            var basic = item.BasicRating ?? item.Rating;
            if (basic is not null)
                ratings[id] = basic;
        }

        // In replay mode the bar list is empty, so every bar-based value below works from no data
        // and vwap and relVol are null.
        IReadOnlyList<OhlcBar> bars = replayDay is not null
            ? []
            : SessionBars.Prepare(
                SessionBars.FromRows(SimpleCsv.ReadRows(TickerDayFiles.FindLatestFile(dataRoot, ticker, "current_data.csv"))),
                intervalMinutes);

        var wr = SessionBars.WilliamsR(bars, 14, null);
        var atr = SessionBars.Atr(bars, 14);
        // VWAP is taken from the latest bar only.
        var vwap = bars.Count == 0 ? (decimal?)null : bars[^1].Vwap;
        var relVol = bars.Count == 0 ? (decimal?)null : SessionBars.RelVolume(bars);
        var highs = SessionBars.LastHighs(bars, 5);
        var fav = favorites?.Contains(ticker) ?? false;

        // The fallback runs when any of the three ids is missing and adds only the ids still
        // missing. The historical stamp moves to correlation_data.csv only when the weekly file
        // supplied no correlations at all.
        if (!correlations.ContainsKey("C1") || !correlations.ContainsKey("C3") || !correlations.ContainsKey("C5"))
        {
            var corrPath = Path.Combine(dataRoot, ticker, "correlation_data.csv");
            var corrRows = SimpleCsv.ReadRows(corrPath);
            if (corrRows.Count > 0 && correlations.Count == 0)
            {
                var stamp = Stamp(corrPath);
                horizonAt = stamp.At;
                horizonFile = stamp.File;
            }

            foreach (var row in corrRows)
            {
                var metric = SimpleCsv.Text(row, "metric") ?? "";
                // Metrics that do not start with C01, C03 or C05 give no id and are ignored.
                var id = CorrelationId(metric);
                if (id is null || correlations.ContainsKey(id)) continue;
                correlations[id] = new CorrelationRow
                {
                    Id = id,
                    Metric = metric,
                    Value = SimpleCsv.Text(row, "value"),
                    Color = SimpleCsv.Text(row, "color"),
                };
            }
        }

        // A new-listing check runs only when no R1 rating exists, and it reads its inputs from
        // horizon_daily rows through the id helpers. A result of 250 or more days is discarded.
        var newListing = ratings.ContainsKey("R1")
            ? null
            : NewListing.FromRows(
                id => IdValue(horizonDaily, id),
                id => IdText(horizonDaily, id),
                id => IdNumber(horizonDaily, id, "bars"));
        if (newListing is not null && newListing.Days >= 250)
            newListing = null;

        var earningsPath = TickerDayFiles.FindTickerWeekFile(dataRoot, ticker, "upcoming_earnings.csv", day);
        var (earningsDate, earningsWhen, earningsEps) = ReadEarnings(earningsPath, ticker);
        var earningsStamp = Stamp(earningsPath);

        // Stamps are assigned as follows. IndicatorsAt comes from the daily horizon file, or the
        // SMA file when that is empty. DailyAt comes from the sector RS source, WeeklyAt from the
        // analysis or weekly horizon file, and HistoricalAt from the weekly horizon or correlation
        // file.
        return new TickerSnapshot
        {
            Ticker = ticker,
            DataRoot = dataRoot,
            DayFolder = day,
            PrevClose = prevClose,
            DailyClose = dailyClose,
            DailyCloseDate = dailyCloseDate,
            Sma20 = sma20,
            Sma200 = sma200,
            FreqS1 = freqS1,
            FreqS2 = freqS2,
            FibFreq = fibFreq,
            SectorRsColor = rsColor,
            SectorRsValue = rsValue,
            SectorIndustry = sectorIndustry,
            Rsi = rsi,
            RsiPrev = rsiPrev,
            RsiCount = rsiCount,
            Vah = vah,
            Val = val,
            Poc = poc,
            LastPrice = lastPrice,
            LastSource = lastSource,
            PriceTarget = target,
            Favorite = fav,
            WilliamsR = wr,
            Atr = atr,
            Vwap = vwap,
            RelVolume = relVol,
            RecentHighs = highs,
            Pattern = EngulfPattern.Evaluate(bars),
            Ratings = ratings,
            Analysis = analysisRows,
            Correlations = correlations,
            DailyMove = LoadFileIcon(TickerDayFiles.FindHistoricalFile(dataRoot, "daily_move_icons.csv", day), ticker),
            News = LoadNews(dataRoot, ticker, day, out var split),
            Split = split,
            UpcomingEarnings = earningsPath is not null,
            EarningsDate = earningsDate,
            EarningsWhen = earningsWhen,
            EarningsEps = earningsEps,
            EarningsAt = earningsStamp.At,
            EarningsFile = earningsStamp.File,
            TargetAt = target7At,
            TargetFile = target7File,
            IndicatorsAt = dailyAt,
            IndicatorsFile = dailyFile,
            WeeklyAt = weeklyAt,
            WeeklyFile = weeklyFile,
            DailyAt = sectorAt,
            DailyFile = sectorFile,
            ProfileAt = profileAt,
            ProfileFile = profileFile,
            HistoricalAt = horizonAt,
            HistoricalFile = horizonFile,
            NewListing = newListing,
            Cycle = CycleWithContext(
                dataRoot,
                ticker,
                IdText(horizonDaily, "SETF") ?? SectorEtfFromNote(horizonDaily),
                replayDay),
        };
    }

    /// <summary>Old daily files note <c>Benchmark ETF LIT sampled ...</c> — recover symbol for delegated sector cycle.</summary>
    private static string? SectorEtfFromNote(IReadOnlyList<IReadOnlyDictionary<string, string>> rows)
    {
        // Only the first SECT row whose note starts with the prefix counts. The first word after
        // the prefix is accepted only if it is 1 to 6 characters long.
        foreach (var row in rows)
        {
            // Both "id" and "ID" columns are accepted. Rows that match the prefix but yield no
            // symbol still end the search with null.
            if (!string.Equals(SimpleCsv.Text(row, "id", "ID"), "SECT", StringComparison.OrdinalIgnoreCase))
                continue;

            var note = SimpleCsv.Text(row, "note");
            if (note is null || !note.StartsWith("Benchmark ETF ", StringComparison.OrdinalIgnoreCase))
                continue;

            var rest = note["Benchmark ETF ".Length..].Trim();
            var end = rest.IndexOfAny([' ', '\t']);
            if (end < 0) end = rest.Length;
            // For example, "Benchmark ETF ABC sampled" gives "ABC", a first word of seven
            // characters gives null, and text that is only the prefix trims to empty and gives
            // null.
            return end is > 0 and <= 6 ? rest[..end] : null;
        }

        return null;
    }

    /// <summary>
    /// Returns null when the ticker's own bars give no cycle, and then no reference series is
    /// analysed. With a replay day, only bars dated strictly before it are used, and the same
    /// cutoff goes to every reference analysis.
    /// </summary>
    private static CycleInfo? CycleWithContext(
        string dataRoot,
        string ticker,
        string? sectorEtf,
        DateOnly? before = null)
    {
        var bars = Cycle.LoadBars(dataRoot, ticker);
        if (before is { } cut)
            bars = bars.Where(x => DateOnly.FromDateTime(x.Date) < cut).ToList();
        var cycle = Cycle.Analyze(bars);
        if (cycle is null) return null;
        // SPY is always analysed as the market reference. A sector ETF equal to SPY is not
        // analysed a second time.
        cycle.Market = Cycle.AnalyzeRef(dataRoot, "SPY", before);
        var etf = string.IsNullOrWhiteSpace(sectorEtf) ? null : sectorEtf.Trim().ToUpperInvariant();
        if (etf is not null && etf != "SPY")
        {
            cycle.Sector = Cycle.AnalyzeRef(dataRoot, etf, before);
            cycle.SectorSymbol = etf;
            // The relative percentage is computed only when the sector analysis succeeded, with 65
            // passed as given.
            if (cycle.Sector is not null)
                cycle.VsSectorPct = Cycle.RelativePct(cycle.DailyBars, cycle.Sector.DailyBars, 65);
        }

        return cycle;
    }

    /// <summary>
    /// Returns three nulls for a missing or empty file. Otherwise it prefers the row whose ticker
    /// or symbol column matches, case-insensitively, and else uses the first row.
    /// </summary>
    private static (DateOnly? Date, string? When, string? Eps) ReadEarnings(string? path, string ticker)
    {
        var rows = SimpleCsv.ReadRows(path);
        if (rows.Count == 0)
            return (null, null, null);

        var row = rows.FirstOrDefault(r => string.Equals(
            SimpleCsv.Text(r, "ticker", "Ticker", "symbol", "Symbol"),
            ticker,
            StringComparison.OrdinalIgnoreCase)) ?? rows[0];

        var dateText = SimpleCsv.Text(row, "date", "Date", "earnings_date", "Earnings_Date", "reportDate", "report_date");
        DateOnly? date = null;
        // The date is parsed with invariant culture, and any time of day is dropped.
        if (!string.IsNullOrWhiteSpace(dateText)
            && DateTime.TryParse(dateText, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
        {
            date = DateOnly.FromDateTime(parsed);
        }

        var when = SimpleCsv.Text(row, "time", "Time", "when", "When", "hour", "timing");
        // Known timing codes map to "before open" or "after close", placeholder values map to
        // null, and any other text is kept trimmed in its original case.
        when = when?.Trim().ToLowerInvariant() switch
        {
            "bmo" or "pre-market" or "premarket" => "before open",
            "amc" or "afterhours" or "after-hours" or "post-market" => "after close",
            "tns" or "-" or "--" or "" => null,
            _ => when?.Trim(),
        };

        var eps = SimpleCsv.Text(row, "epsEstimated", "eps_estimate", "EPS_Estimate", "eps_estimated", "EpsEstimate", "estimate");

        // A blank or "-" EPS estimate becomes null.
        return (date, when, string.IsNullOrWhiteSpace(eps) || eps == "-" ? null : eps);
    }

    /// <summary>
    /// Returns nulls for a blank or nonexistent path. If reading the write time throws, the file
    /// name is still returned with a null time. The time is local, not UTC.
    /// </summary>
    private static (DateTime? At, string? File) Stamp(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return (null, null);
        try
        {
            return (File.GetLastWriteTime(path), Path.GetFileName(path));
        }
        catch
        {
            return (null, Path.GetFileName(path));
        }
    }

    /// <summary>
    /// The first row with a matching id wins, compared case-insensitively. The value must parse as
    /// a number, or null is returned without checking later rows.
    /// </summary>
    private static decimal? IdValue(IReadOnlyList<IReadOnlyDictionary<string, string>> rows, string id)
    {
        foreach (var row in rows)
        {
            if (string.Equals(SimpleCsv.Text(row, "id", "ID"), id, StringComparison.OrdinalIgnoreCase))
                return SimpleCsv.Num(row, "value", "Value");
        }

        return null;
    }

    /// <summary>
    /// This is the same lookup as IdValue, but it returns the raw text, for example a date or a
    /// sector name.
    /// </summary>
    private static string? IdText(IReadOnlyList<IReadOnlyDictionary<string, string>> rows, string id)
    {
        foreach (var row in rows)
        {
            if (string.Equals(SimpleCsv.Text(row, "id", "ID"), id, StringComparison.OrdinalIgnoreCase))
                return SimpleCsv.Text(row, "value", "Value");
        }

        return null;
    }

    /// <summary>
    /// This reads any named column of the first row with the matching id, for example "bars".
    /// </summary>
    private static decimal? IdNumber(
        IReadOnlyList<IReadOnlyDictionary<string, string>> rows,
        string id,
        string column)
    {
        foreach (var row in rows)
        {
            if (string.Equals(SimpleCsv.Text(row, "id", "ID"), id, StringComparison.OrdinalIgnoreCase))
                return SimpleCsv.Num(row, column);
        }

        return null;
    }

    private static bool NewerFirst(string? a, string? b)
    {
        if (a is null) return false;
        if (b is null) return true;
        return File.GetLastWriteTimeUtc(a) >= File.GetLastWriteTimeUtc(b);
    }

    /// <summary>
    /// Compares UTC write times. The &gt;= makes a later path win a tie, and it returns null when
    /// no path exists.
    /// </summary>
    private static string? NewestExisting(params string?[] paths)
    {
        string? best = null;
        foreach (var p in paths)
        {
            if (string.IsNullOrWhiteSpace(p) || !File.Exists(p)) continue;
            if (best is null || File.GetLastWriteTimeUtc(p) >= File.GetLastWriteTimeUtc(best))
                best = p;
        }

        return best;
    }

    /// <summary>
    /// Returns the first row for the ticker that has a non-blank icon. A missing color or reason
    /// falls back to the defaults given, with the reason tried before pct_move.
    /// </summary>
    private static FileIcon? LoadFileIcon(string? path, string ticker)
    {
        if (path is null) return null;
        foreach (var row in SimpleCsv.ReadRows(path))
        {
            if (!string.Equals(SimpleCsv.Text(row, "ticker"), ticker, StringComparison.OrdinalIgnoreCase))
                continue;
            var icon = SimpleCsv.Text(row, "icon");
            if (string.IsNullOrWhiteSpace(icon)) continue;
            return new FileIcon(
                icon,
                SimpleCsv.Text(row, "icon_color") ?? "#00CC44",
                SimpleCsv.Text(row, "reason") ?? SimpleCsv.Text(row, "pct_move") ?? "daily move");
        }

        return null;
    }

    /// <summary>
    /// Every row for the ticker is processed, so the last split row sets the split icon and the
    /// last other row sets the news icon. For example, a reason containing "reverse split" gives
    /// the reverse-split icon.
    /// </summary>
    private static FileIcon? LoadNews(string dataRoot, string ticker, string day, out FileIcon? split)
    {
        split = null;
        var path = TickerDayFiles.FindHistoricalFile(dataRoot, "llm_watchlist.csv", day);
        if (path is null) return null;
        FileIcon? news = null;
        foreach (var row in SimpleCsv.ReadRows(path))
        {
            if (!string.Equals(SimpleCsv.Text(row, "ticker"), ticker, StringComparison.OrdinalIgnoreCase))
                continue;
            var reason = SimpleCsv.Text(row, "reason") ?? "";
            var color = SimpleCsv.Text(row, "icon_color") ?? "#FFAA00";
            if (reason.Contains("split", StringComparison.OrdinalIgnoreCase))
            {
                var reverse = reason.Contains("reverse", StringComparison.OrdinalIgnoreCase);
                split = new FileIcon("🔀", reverse ? "#FF6666" : "#FFAA00", reverse ? "Reverse split" : "Forward split");
            }
            else
            {
                news = new FileIcon("📰", color, string.IsNullOrWhiteSpace(reason) ? "News watch" : reason);
            }
        }

        return news;
    }

    /// <summary>
    /// The series keeps only rows with a numeric RSI, but count reports all rows and the direction
    /// check looks at the full row list.
    /// </summary>
    private static bool TryRsi(
        IReadOnlyList<IReadOnlyDictionary<string, string>> rows,
        out decimal? latest,
        out decimal? prev,
        out int count)
    {
        latest = null;
        prev = null;
        count = rows.Count;
        var series = new List<decimal>();
        foreach (var row in rows)
        {
            var rsi = SimpleCsv.Num(row, "RSI");
            if (rsi is not null)
                series.Add(rsi.Value);
        }

        if (series.Count == 0)
            return false;

        // In a newest-first file the latest value is at the front. Otherwise it is at the end, and
        // the previous value is its neighbour in the same direction.
        if (IsNewestFirst(rows))
        {
            latest = series[0];
            prev = series.Count > 1 ? series[1] : null;
        }
        else
        {
            latest = series[^1];
            prev = series.Count > 1 ? series[^2] : null;
        }

        return true;
    }

    private static bool IsNewestFirst(IReadOnlyList<IReadOnlyDictionary<string, string>> rows)
    {
        // Fewer than two rows, or a missing date at either end, counts as newest-first.
        if (rows.Count < 2) return true;
        var first = SimpleCsv.Text(rows[0], "date", "Date", "timestamp");
        var last = SimpleCsv.Text(rows[^1], "date", "Date", "timestamp");
        if (first is null || last is null) return true;
        // This is an ordinal text comparison, so it matches chronological order only when both
        // ends use the same fixed-width date format. Equal text counts as newest-first.
        return string.CompareOrdinal(first, last) >= 0;
    }

    private static string? CorrelationId(string metric)
    {
        if (metric.StartsWith("C01", StringComparison.OrdinalIgnoreCase)) return "C1";
        if (metric.StartsWith("C03", StringComparison.OrdinalIgnoreCase)) return "C3";
        if (metric.StartsWith("C05", StringComparison.OrdinalIgnoreCase)) return "C5";
        return null;
    }

    /// <summary>
    /// Returns the first root with a ticker/data folder that also has correlation data, a
    /// current_data file, or an indicator file containing the text Freq_S1. Failing that, it
    /// returns the first root with a data folder, then the first root given, then "".
    /// </summary>
    public static string ResolveRoot(IEnumerable<string> roots, string ticker)
    {
        string? firstTicker = null;
        foreach (var root in roots)
        {
            if (string.IsNullOrWhiteSpace(root)) continue;
            if (!Directory.Exists(Path.Combine(root, ticker, "data"))) continue;
            firstTicker ??= root;
            if (File.Exists(Path.Combine(root, ticker, "correlation_data.csv"))
                || TickerDayFiles.FindLatestFile(root, ticker, "current_data.csv") is not null)
                return root;
            var indicators = TickerDayFiles.FindLatestFile(root, ticker, "data_indicators.csv");
            if (indicators is not null && File.ReadAllText(indicators).Contains("Freq_S1", StringComparison.Ordinal))
                return root;
        }

        return firstTicker ?? roots.FirstOrDefault() ?? "";
    }
}
