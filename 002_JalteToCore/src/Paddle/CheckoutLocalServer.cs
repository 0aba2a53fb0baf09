using System.Net;
using System.Text;
using System.Text.Json;
using JalteTo.Core.License;

namespace JalteTo.Core.Paddle;

/// <summary>
/// Serves the install's <c>Assets</c> folder at <see cref="Origin"/>: <c>checkout.html</c> opens
/// Paddle.js for <c>env, token, priceId</c> and posts its events to the host window, and
/// <c>pricing.html</c> lists the plans. <c>/config.json</c> gives the pages the environment, client
/// token and price ids from the shipped Paddle configuration.
/// </summary>
public sealed class CheckoutLocalServer : IDisposable
{
    /// <summary>Also the Paddle "Default payment link" host: <c>Origin + "/checkout.html"</c>.</summary>
    public const string Origin = PaddleUrls.LocalOrigin;

    private readonly string _assets;
    private readonly PaddleOptions _paddle;
    private readonly HttpListener _listener = new();

    public CheckoutLocalServer(string assetsDir, PaddleOptions paddle)
    {
        _assets = Path.GetFullPath(assetsDir);
        _paddle = paddle;
        _listener.Prefixes.Add(Origin + "/");
    }

    public bool IsListening => _listener.IsListening;

    public string PricingUrl => Origin + "/pricing.html";

    /// <summary>The checkout page with an already escaped query (<c>env=…&amp;token=…&amp;priceId=…</c>).</summary>
    public string CheckoutUrl(string query) => Origin + "/checkout.html?" + query;

    /// <summary>Starts listening; throws <see cref="HttpListenerException"/> when the port is taken.</summary>
    public void Start()
    {
        _listener.Start();
        _ = Task.Run(AcceptLoopAsync);
    }

    private async Task AcceptLoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            _ = Task.Run(() => Serve(ctx));
        }
    }

    private void Serve(HttpListenerContext ctx)
    {
        var res = ctx.Response;
        try
        {
            res.Headers["Cache-Control"] = "no-store";
            var path = Uri.UnescapeDataString(ctx.Request.Url?.AbsolutePath ?? "/");
            if (path == "/") path = "/pricing.html";
            byte[] body;
            if (path == "/config.json")
            {
                res.ContentType = "application/json";
                body = JsonSerializer.SerializeToUtf8Bytes(Config());
            }
            else
            {
                // Only files inside the Assets folder are served; "../" never leaves it.
                var file = Path.GetFullPath(Path.Combine(_assets, path.TrimStart('/')));
                if (!file.StartsWith(_assets + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !File.Exists(file))
                {
                    res.StatusCode = 404;
                    body = Encoding.UTF8.GetBytes("Not found");
                }
                else
                {
                    res.ContentType = ContentType(file);
                    body = File.ReadAllBytes(file);
                }
            }
            res.ContentLength64 = body.Length;
            res.OutputStream.Write(body);
        }
        catch (Exception e) when (e is IOException or HttpListenerException or UnauthorizedAccessException or ObjectDisposedException) { }
        finally
        {
            try { res.Close(); } catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { }
        }
    }

    private object Config() => new
    {
        environment = _paddle.Environment,
        token = _paddle.ClientToken,
        plans = TickerPlan.Paid.Select(p => new
        {
            id = p.Id,
            name = p.Name,
            tickers = p.MaxTickers,
            monthlyUsd = p.MonthlyUsd,
            annualUsd = p.AnnualUsd,
            blurb = p.Blurb,
            monthly = _paddle.PriceIdFor(p.Id, false),
            annual = _paddle.PriceIdFor(p.Id, true),
        }),
    };

    private static string ContentType(string file) => Path.GetExtension(file).ToLowerInvariant() switch
    {
        ".html" or ".htm" => "text/html; charset=utf-8",
        ".js" => "text/javascript; charset=utf-8",
        ".css" => "text/css; charset=utf-8",
        ".json" => "application/json",
        ".svg" => "image/svg+xml",
        ".png" => "image/png",
        ".ico" => "image/x-icon",
        _ => "application/octet-stream",
    };

    public void Dispose()
    {
        if (_listener.IsListening) _listener.Stop();
        _listener.Close();
    }
}
