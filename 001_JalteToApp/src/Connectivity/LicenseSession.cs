using System.IO;
using System.Windows.Threading;
using JalteTo.App.Services;
using JalteTo.Core.License;
using JalteTo.Core.License.Session;

namespace JalteTo.App.Connectivity;

/// <summary>
/// This PC's seat on the licence server. Start opens it; a heartbeat keeps it (every 5 minutes,
/// every minute in grace). Only a server grant unlocks: an unreachable server during use gives a
/// 15-minute grace, any refusal locks. StateChanged is raised on the UI thread when the state,
/// code, message or plan changes.
/// </summary>
public sealed class LicenseSession : IDisposable
{
    private readonly LicenseSessionClient _client;
    private readonly DispatcherTimer _heartbeat = new();
    private string _appId = string.Empty;
    private string? _token;
    private long _epoch;
    private DateTimeOffset? _graceSince;
    private bool _beating;

    public LicenseSession(LicenseSessionClient client)
    {
        _client = client;
        _heartbeat.Tick += async (_, _) => await HeartbeatAsync();
    }

    public event Action? StateChanged;

    public LicenseState State { get; private set; }
    /// <summary>The last wire code (SessionCodes), e.g. "inactive" or "occupied".</summary>
    public string Code { get; private set; } = string.Empty;
    public string Message { get; private set; } = string.Empty;
    /// <summary>The granted plan while a seat is held; null otherwise.</summary>
    public TickerPlan? Plan { get; private set; }
    /// <summary>The board's uncapped ticker count, reported with each heartbeat.</summary>
    public Func<int>? TickerCount { get; set; }

    public bool CanReset => State == LicenseState.Locked && SessionCodes.AllowsReset(Code);
    public bool HasApplicationId => _appId.Length > 0;
    public bool HasToken => !string.IsNullOrEmpty(_token);
    public bool IsUnlocked => State is LicenseState.Active or LicenseState.Grace;

    /// <summary>What community calls sign with; null without a held seat.</summary>
    public (string AppId, string Token, long Epoch)? Credentials => HasToken ? (_appId, _token!, _epoch) : null;

    private static string DeviceHint => Environment.MachineName;

    public async Task StartAsync(string applicationId)
    {
        _appId = (applicationId ?? string.Empty).Trim();
        if (_appId.Length == 0)
        {
            Lock(SessionCodes.Invalid, "There is no subscription id to start a license session with.");
            return;
        }
        Set(LicenseState.Starting, string.Empty, "Starting licensed session…", Plan);
        Apply(await _client.StartAsync(new SessionStartRequest(_appId, DeviceHint, DeviceId())), starting: true);
    }

    public Task RetryAsync() => StartAsync(_appId);

    /// <summary>Asks the server to e-mail a 6-digit code that takes the seat over.</summary>
    public Task<SessionResponse> RequestResetAsync() => _client.ResetAsync(new SessionResetRequest(_appId));

    /// <summary>On success the seat moves to this PC and the session turns Active.</summary>
    public async Task<SessionResponse> ConfirmResetAsync(string code)
    {
        var response = await _client.ConfirmResetAsync(
            new SessionResetConfirmRequest(_appId, (code ?? string.Empty).Trim(), DeviceHint, DeviceId()));
        if (response.IsOk) Apply(response, starting: true);
        return response;
    }

    /// <summary>Frees the seat; the session locks, since this PC no longer holds it.</summary>
    public async Task ReleaseAsync()
    {
        if (!HasToken) return;
        var request = new SessionReleaseRequest(_appId, _token!, _epoch);
        _heartbeat.Stop();
        _token = null;
        await _client.ReleaseAsync(request);
        Lock("released", "This PC's seat was released.");
    }

    public async Task ResumeAsync()
    {
        if (!HasToken) return;
        var response = await _client.ResumeAsync(new SessionResumeRequest(_appId, _token!, _epoch));
        if (response.IsOk) Apply(response, starting: false);
    }

    /// <summary>Switches billing to <c>month</c> or <c>year</c>; a new grant may change the plan.</summary>
    public async Task SwitchBillingAsync(string interval)
    {
        if (!HasToken) return;
        var response = await _client.SwitchBillingAsync(new SessionBillingRequest(_appId, _token!, _epoch, interval));
        if (response.IsOk) Apply(response, starting: false);
    }

    private async Task HeartbeatAsync()
    {
        if (!HasToken || _beating) return;
        _beating = true;
        try
        {
            Apply(await _client.HeartbeatAsync(
                new SessionHeartbeatRequest(_appId, _token!, _epoch, TickerCount?.Invoke() ?? 0)), starting: false);
        }
        finally { _beating = false; }
    }

    private void Apply(SessionResponse r, bool starting)
    {
        if (r.IsOk)
        {
            // Each answer rotates the token; the epoch changes only when the seat is reopened.
            if (!string.IsNullOrEmpty(r.Token)) _token = r.Token;
            if (r.Epoch != 0) _epoch = r.Epoch;
            _graceSince = null;
            var plan = string.IsNullOrWhiteSpace(r.Plan) ? Plan : TickerPlan.FromServer(r.Plan, r.TickerLimit);
            TickerPlan.Licensed = plan;
            Beat(SeatRules.HeartbeatInterval);
            Set(LicenseState.Active, SessionCodes.Ok, r.Message ?? string.Empty, plan);
            return;
        }
        // Only an unreachable server during use earns grace; a refusal, or no answer at start, locks.
        if (r.Code == SessionCodes.Unavailable && !starting && IsUnlocked)
        {
            _graceSince ??= DateTimeOffset.UtcNow;
            if (DateTimeOffset.UtcNow - _graceSince < SeatRules.GracePeriod)
            {
                Beat(SeatRules.GraceHeartbeatInterval);
                Set(LicenseState.Grace, r.Code, r.Message ?? string.Empty, Plan);
                return;
            }
        }
        Lock(r.Code, r.Message ?? "The license server refused this session.");
    }

    private void Beat(TimeSpan interval)
    {
        _heartbeat.Interval = interval;
        _heartbeat.Start();
    }

    private void Lock(string code, string message)
    {
        _heartbeat.Stop();
        _token = null;
        _graceSince = null;
        TickerPlan.Licensed = null;
        Set(LicenseState.Locked, code, message, null);
    }

    private void Set(LicenseState state, string code, string message, TickerPlan? plan)
    {
        bool changed = state != State || code != Code || message != Message || plan != Plan;
        State = state;
        Code = code;
        Message = message;
        Plan = plan;
        if (changed) StateChanged?.Invoke();
    }

    /// <summary>The lock card's heading for a refusal code.</summary>
    public static string TitleFor(string code) => code switch
    {
        SessionCodes.Occupied => "JalteTo is open on another PC",
        SessionCodes.Superseded => "JalteTo was opened on another PC",
        SessionCodes.Inactive => "No active subscription",
        SessionCodes.Invalid => "License not recognized",
        SessionCodes.MustReset => "This license needs a reset",
        SessionCodes.RateLimited => "Too many attempts",
        SessionCodes.Unavailable => "License server not connected",
        "released" => "Seat released",
        _ => "License check failed",
    };

    /// <summary>A stable id for this install, kept in %LOCALAPPDATA%\JalteTo\device_id.</summary>
    private static string DeviceId()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalteTo", "device_id");
        try
        {
            if (File.Exists(path) && File.ReadAllText(path).Trim() is { Length: > 0 } id) return id;
            var fresh = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, fresh);
            return fresh;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return string.Empty;
        }
    }

    public void Dispose() => _heartbeat.Stop();
}
