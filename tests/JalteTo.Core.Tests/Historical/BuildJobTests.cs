/*
 * Drives the historical and weekly build jobs on a root with a one-ticker watchlist and a
 * route-matching HTTP handler; the history build also gets a local daily CSV. The jobs are run to
 * completion synchronously, and the tests check their counts and the files they write. A third
 * test calls WeeklyAnalysis.Compute directly on hand-made filing facts.
 */
using System.Globalization;
using System.Net;
using System.Text;
using JalteTo.Core.Historical;

namespace JalteTo.Core.Tests.Historical;

public class BuildJobTests
{
    /// <summary>Answers each request with the body of the first route whose key the URL contains.</summary>
    private sealed class RouteHandler(params (string Key, string Body)[] routes) : HttpMessageHandler
    {
        /// <summary>
        /// Records every requested URL, so a test can check what was or was not called.
        /// </summary>
        public List<string> Urls { get; } = new();

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var url = request.RequestUri!.ToString();
            Urls.Add(url);
            // Routes are tried in order, so the quarterly income-statement key must come before
            // the plain one, which would also match its URL.
            var hit = routes.FirstOrDefault(r => url.Contains(r.Key, StringComparison.Ordinal));
            // When nothing matches, FirstOrDefault returns the default tuple with a null Key, and
            // the reply is 404.
            return Task.FromResult(hit.Key is null
                ? new HttpResponseMessage(HttpStatusCode.NotFound)
                : new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(hit.Body) });
        }
    }

    /// <summary>
    /// Creates a temporary root with a Historical folder whose watchlist file lists only AAA.
    /// </summary>
    private static string MadeRoot()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(root, "Historical"));
        File.WriteAllText(Path.Combine(root, "Historical", WatchlistFile.FileName), "ticker\nAAA\n");
        return root;
    }

    /// <summary>
    /// 120 consecutive days from 1 September 2025, with close = 50 + i mod 7 + 0.1i. For example, i
    /// = 10 gives 50 + 3 + 1.0 = 54.0.
    /// </summary>
    private static IEnumerable<(DateTime Day, decimal Close)> Days() =>
        Enumerable.Range(0, 120).Select(i => (new DateTime(2025, 9, 1).AddDays(i), 50m + i % 7 + i * 0.1m));

    [Fact]
    public void The_history_build_writes_the_ticker_file_from_local_daily_bars()
    {
        var root = MadeRoot();
        var dir = Path.Combine(root, "AAA", "data", "20260105");
        Directory.CreateDirectory(dir);
        var csv = new StringBuilder("Date,Open,High,Low,Close,Volume\n");
        foreach (var (day, close) in Days())
            csv.Append(CultureInfo.InvariantCulture, $"{day:yyyy-MM-dd},{close},{close + 1},{close - 1},{close},1000\n");
        File.WriteAllText(Path.Combine(dir, "historical_data.csv"), csv.ToString());

        // Every source here is local, so the handler has no routes and would answer 404 to any
        // request.
        var result = HistoricalBuildJob.RunAsync(root, "VA=local;C=local", "", new HttpClient(new RouteHandler())).GetAwaiter().GetResult();

        // One ticker seen, one file written, none failed.
        Assert.Equal((1, 1, 0), (result.Tickers, result.Wrote, result.Failed));
        Assert.Contains(",VA,", File.ReadAllText(HistoricalBuildJob.TickerPath(root, "AAA")));
        Assert.True(File.Exists(result.RunLogPath));
    }

    [Fact]
    public void The_weekly_build_scores_fmp_filings_and_writes_the_weekly_file()
    {
        var root = MadeRoot();
        var history = string.Join(",", Days().Select(d =>
            FormattableString.Invariant($"{{\"date\":\"{d.Day:yyyy-MM-dd}\",\"open\":{d.Close},\"high\":{d.Close + 1},\"low\":{d.Close - 1},\"close\":{d.Close},\"volume\":1000}}")));
        var http = new RouteHandler(
            ("historical-price-full", "{\"historical\":[" + history + "]}"),
            ("income-statement?symbol=AAA&period=quarter", "[{\"epsDiluted\":1.1},{\"epsDiluted\":1.0}]"),
            ("income-statement", "[{\"revenue\":1100,\"netIncome\":110,\"grossProfit\":500,\"epsDiluted\":4.4},{\"revenue\":1000,\"netIncome\":90,\"grossProfit\":450,\"epsDiluted\":4.0}]"),
            ("balance-sheet-statement", "[{\"totalAssets\":2000,\"totalLiabilities\":800,\"totalCurrentAssets\":600,\"totalCurrentLiabilities\":300,\"retainedEarnings\":400}]"),
            ("cash-flow-statement", "[{\"operatingCashFlow\":150,\"capitalExpenditure\":-40}]"),
            ("profile", "[{\"marketCap\":5000,\"price\":52,\"averageVolume\":250000,\"beta\":1.1}]"));

        // FMP is chosen with the key "key". The assertion below shows that no sec.gov URL is
        // requested.
        var result = WeeklyBuildJob.RunAsync(root, "R1=fmp", "key", new HttpClient(http)).GetAwaiter().GetResult();

        Assert.Equal((1, 0), (result.Wrote, result.Failed));
        var rows = File.ReadAllLines(WeeklyBuildJob.TickerPath(root, "AAA"));
        // Both EPS series in the routes grow by 10% (1.0 to 1.1 quarterly, 4.0 to 4.4 annual), and
        // the S14 row from fmp must carry 0.100.
        Assert.Contains(rows, r => r.StartsWith("AAA,S14,fmp,", StringComparison.Ordinal) && r.Contains(",0.100,"));
        Assert.DoesNotContain(http.Urls, u => u.Contains("sec.gov"));
    }

    [Fact]
    public void An_insolvent_filing_rates_its_debt_risky_and_a_loss_turned_profit_falls_back_to_reported_growth()
    {
        // Liabilities exceed assets and equity is negative. The EPS moves from a loss to a profit
        // (−1.0 to 2.0), so S12 must show the supplied EpsGrowth of 0.2 instead of a ratio taken
        // from the list.
        var metrics = WeeklyAnalysis.Compute(new FilingFacts
        {
            TotalAssets = 1000, TotalLiabilities = 1200, TotalEquity = -200, TotalDebt = 500, NetIncome = 50,
            EpsList = [2.0, -1.0], EpsGrowth = 0.2,
        }).ToDictionary(m => m.Id);

        Assert.Equal("3 (Risky)", metrics["R3"].Rating);
        Assert.Equal("0.200", metrics["S12"].Value);
    }
}
