/*
 * Builds the list of paid plan offers and manages single-device seat leases. Each paid plan gets a
 * month offer and a year offer. Merge and FromPriceSettings then lay price ids and other changed
 * fields over those defaults. ForPrice and Fallback pick one offer from the result. SeatRules
 * works on SeatRecord and ResetCodeRecord: Open starts a new epoch and token, Match checks a
 * presented token, and Rotate swaps in a fresh token. Release empties the seat, and the window
 * helpers count rate-limited events inside fixed time windows.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalteTo.Core.License.Session
{
    /// <summary>
    /// The plan catalog: every (plan, interval) pair is one distinct offer.
    /// PRICE_* settings can still supply price ids per plan and interval.
    /// </summary>
    public static class PlanCatalog
    {
        public const string Month = "month";
        public const string Year = "year";

        public static IReadOnlyList<PlanOffer> Defaults()
        {
            var list = new List<PlanOffer>();
            foreach (var plan in TickerPlan.Paid)
            {
                // The plan with id "floor" gets a fixed label; any other plan's label comes from
                // MaxTickers, so a plan with MaxTickers 16 reads "16 tickers".
                string label = plan.Id == "floor" ? "64+ tickers" : $"{plan.MaxTickers} tickers";
                list.Add(Offer(plan, Month, plan.MonthlyUsd, label));
                list.Add(Offer(plan, Year, plan.AnnualUsd, label));
            }
            return list;
        }

        /// <summary>Layer signed/configured overrides by (Plan, Interval), changed fields only.</summary>
        public static IReadOnlyList<PlanOffer> Merge(IEnumerable<PlanOffer>? overrides)
        {
            // Defaults is rebuilt on every call, so overrides from an earlier call never carry
            // over; the matched entries are then edited in place.
            var list = Defaults().ToList();
            if (overrides is null) return list;
            foreach (var o in overrides)
            {
                // Plan and interval are compared trimmed and case-insensitively. An override for a
                // pair not in the defaults is skipped, and when several overrides hit one pair,
                // each later non-empty field wins.
                var existing = list.FirstOrDefault(p => Same(p.Plan, o.Plan) && Same(p.Interval, o.Interval));
                if (existing is null) continue;
                if (!string.IsNullOrWhiteSpace(o.PriceId)) existing.PriceId = o.PriceId.Trim();
                if (!string.IsNullOrWhiteSpace(o.CheckoutUrl)) existing.CheckoutUrl = o.CheckoutUrl.Trim();
                if (!string.IsNullOrWhiteSpace(o.MarketedLabel)) existing.MarketedLabel = o.MarketedLabel.Trim();
                // Zero or negative limits and prices count as "not set" and keep the default.
                if (o.TickerLimit > 0) existing.TickerLimit = o.TickerLimit;
                if (o.PriceUsd > 0) existing.PriceUsd = o.PriceUsd;
            }
            return list;
        }

        /// <summary>Reads PRICE_{PLAN}_{MONTHLY|ANNUAL} settings into price-id offers.</summary>
        public static List<PlanOffer> FromPriceSettings(Func<string, string> setting)
        {
            var list = new List<PlanOffer>();
            foreach (var plan in TickerPlan.Paid)
                foreach (var (iv, suffix) in new[] { (Month, "MONTHLY"), (Year, "ANNUAL") })
                {
                    // The key is built from the upper-cased plan id, so plan id "floor" with the
                    // year interval reads PRICE_FLOOR_ANNUAL. A blank result adds no offer, and
                    // each offer added carries only Plan, Interval and PriceId, ready for Merge.
                    string id = setting($"PRICE_{plan.Id.ToUpperInvariant()}_{suffix}");
                    if (!string.IsNullOrWhiteSpace(id))
                        list.Add(new PlanOffer { Plan = plan.Id, Interval = iv, PriceId = id.Trim() });
                }
            return list;
        }

        /// <summary>
        /// Returns the first offer whose price id matches after trimming, ignoring case. A blank
        /// priceId gives null, and offers without a price id never match.
        /// </summary>
        public static PlanOffer? ForPrice(IEnumerable<PlanOffer> offers, string? priceId)
            => string.IsNullOrWhiteSpace(priceId)
                ? null
                : offers.FirstOrDefault(o => !string.IsNullOrWhiteSpace(o.PriceId) && Same(o.PriceId, priceId));

        /// <summary>
        /// Unlike Same, this compares Plan and Interval exactly. When no such offer exists, it
        /// builds one with no price id or checkout url.
        /// </summary>
        public static PlanOffer Fallback(IEnumerable<PlanOffer> offers)
            => offers.FirstOrDefault(o => o.Plan == "floor" && o.Interval == Month)
               ?? Offer(TickerPlan.Floor, Month, TickerPlan.Floor.MonthlyUsd, "64+ tickers");

        private static PlanOffer Offer(TickerPlan plan, string interval, decimal price, string label)
            => new PlanOffer { Plan = plan.Id, Name = plan.Name, Interval = interval, TickerLimit = plan.MaxTickers, MarketedLabel = label, PriceUsd = price };

        /// <summary>
        /// Two nulls, or null against a blank string, compare as equal because both trim to the
        /// same value.
        /// </summary>
        private static bool Same(string? a, string? b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The portable seat/single-use domain records.
    /// </summary>
    public sealed class SeatRecord
    {
        public string ApplicationId { get; set; } = "";
        // Token material is stored only as its SHA-256 hash.
        public string TokenHash { get; set; } = "";
        /// <summary>
        /// Hash of the token that came before the current one. Match still accepts it until
        /// PrevValidUntilUtc; Rotate sets both fields.
        /// </summary>
        public string PrevTokenHash { get; set; } = "";
        public DateTimeOffset? PrevValidUntilUtc { get; set; }
        /// <summary>
        /// Open raises this by one, and Match rejects any token presented with a different epoch.
        /// </summary>
        public long Epoch { get; set; }
        public DateTimeOffset StartedUtc { get; set; }
        public DateTimeOffset LastHeartbeatUtc { get; set; }
        public int LastTickerCount { get; set; }
        public string DeviceHint { get; set; } = "";
        // Stable per-install device identity.
        public string DeviceId { get; set; } = "";
        public bool Released { get; set; }
        /// <summary>
        /// Start and count of fixed windows, meant to be advanced with WindowAdd and checked with
        /// WindowAllows.
        /// </summary>
        public DateTimeOffset? TakeoverWindowStartUtc { get; set; }
        public int TakeoversInWindow { get; set; }
        public DateTimeOffset? ResetWindowStartUtc { get; set; }
        public int ResetsInWindow { get; set; }
    }

    public sealed class ResetCodeRecord
    {
        public string ApplicationId { get; set; } = "";
        public string CodeHash { get; set; } = "";
        public DateTimeOffset ExpiresUtc { get; set; }
        public int Attempts { get; set; }
        public DateTimeOffset? SendWindowStartUtc { get; set; }
        public int SendsInWindow { get; set; }
    }

    public static class SeatRules
    {
        /// <summary>
        /// IsHeld treats a seat as free once this long has passed since its last heartbeat.
        /// </summary>
        public static readonly TimeSpan LeaseTtl = TimeSpan.FromMinutes(15);
        public static readonly TimeSpan HeartbeatInterval = TimeSpan.FromMinutes(5);
        public static readonly TimeSpan GraceHeartbeatInterval = TimeSpan.FromMinutes(1);
        public static readonly TimeSpan GracePeriod = TimeSpan.FromMinutes(15);
        public static readonly TimeSpan PreviousTokenWindow = TimeSpan.FromSeconds(60);
        public static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(10);
        public const int MaxCodeAttempts = 5;
        public const int MaxCodeSendsPerHour = 3;
        public static readonly TimeSpan CodeSendWindow = TimeSpan.FromHours(1);
        public const int MaxResetsPerDay = 3;
        public static readonly TimeSpan ResetWindow = TimeSpan.FromHours(24);
        public const int MaxTakeoversPerHour = 10;
        public static readonly TimeSpan TakeoverWindow = TimeSpan.FromHours(1);

        /// <summary>
        /// The comparison is strict, so a heartbeat exactly 15 minutes old no longer holds the
        /// seat.
        /// </summary>
        public static bool IsHeld(SeatRecord? seat, DateTimeOffset now)
            => seat is not null && !seat.Released && seat.TokenHash.Length > 0
               && now - seat.LastHeartbeatUtc < LeaseTtl;

        /// <summary>
        /// 32 random bytes give 44 base64 characters ending in one '='. Dropping it and swapping
        /// '+' and '/' leaves a 43-character URL-safe token.
        /// </summary>
        public static string NewToken()
            => Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32))
                      .TrimEnd('=').Replace('+', '-').Replace('/', '_');

        /// <summary>
        /// Returns 64 upper-case hex characters, which is the form stored in TokenHash.
        /// </summary>
        public static string Hash(string value)
            => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value)));

        /// <summary>
        /// Runs in time independent of where the strings differ; strings of different byte length
        /// compare as unequal.
        /// </summary>
        public static bool FixedEquals(string a, string b)
            => System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                   System.Text.Encoding.UTF8.GetBytes(a), System.Text.Encoding.UTF8.GetBytes(b));

        /// <summary>Does this presented token (within this epoch) belong to the seat?</summary>
        public static TokenMatch Match(SeatRecord seat, string token, long epoch, DateTimeOffset now)
        {
            // A seat that is released, has no token, or sits in another epoch rejects even a
            // correct token.
            if (seat.Released || string.IsNullOrEmpty(token) || epoch != seat.Epoch || seat.TokenHash.Length == 0)
                return TokenMatch.None;
            string hash = Hash(token);
            if (FixedEquals(hash, seat.TokenHash)) return TokenMatch.Current;
            // The current hash is tried first. The previous one counts only while now is at or
            // before PrevValidUntilUtc, so the last instant is included.
            if (seat.PrevTokenHash.Length > 0 && seat.PrevValidUntilUtc is { } prevUntil
                && now <= prevUntil && FixedEquals(hash, seat.PrevTokenHash))
                return TokenMatch.Previous;
            return TokenMatch.None;
        }

        /// <summary>Rotate to a fresh token; remember the old one only for the 60s grace (lost-response replay window).</summary>
        public static string Rotate(SeatRecord seat, TokenMatch matched, DateTimeOffset now)
        {
            string token = NewToken();
            // Only a rotation from the current token keeps the old hash, so a rotation at 12:00:00
            // keeps it until 12:01:00. Rotating after a Previous match clears it, so the grace
            // never chains to older tokens.
            if (matched == TokenMatch.Current)
            {
                seat.PrevTokenHash = seat.TokenHash;
                seat.PrevValidUntilUtc = now + PreviousTokenWindow;
            }
            else
            {
                seat.PrevTokenHash = string.Empty;
                seat.PrevValidUntilUtc = null;
            }
            seat.TokenHash = Hash(token);
            seat.LastHeartbeatUtc = now;
            return token;
        }

        /// <summary>Open (or take over) a seat: epoch+1 invalidates every older epoch's tokens.</summary>
        public static string Open(SeatRecord seat, string deviceHint, DateTimeOffset now, string? deviceId = null)
        {
            string token = NewToken();
            seat.TokenHash = Hash(token);
            seat.PrevTokenHash = string.Empty;
            seat.PrevValidUntilUtc = null;
            // Raising the epoch is what shuts out tokens from the earlier holder, since Match
            // checks it before any hash.
            seat.Epoch += 1;
            seat.StartedUtc = now;
            seat.LastHeartbeatUtc = now;
            seat.Released = false;
            // Both values are trimmed and cut to 64 characters; a null device id is stored as an
            // empty string.
            seat.DeviceHint = TrimTo(deviceHint, 64);
            seat.DeviceId = TrimTo(deviceId, 64);
            return token;
        }

        /// <summary>
        /// Both ids must be non-empty. The incoming id is trimmed to match how Open stored it,
        /// though it is not cut to 64 characters.
        /// </summary>
        public static bool SameDevice(SeatRecord seat, string? deviceId)
            => !string.IsNullOrWhiteSpace(deviceId) && seat.DeviceId.Length > 0 && FixedEquals(seat.DeviceId, deviceId!.Trim());

        /// <summary>
        /// Epoch is left as it is. The empty TokenHash and the Released flag make both IsHeld and
        /// Match fail until Open runs again.
        /// </summary>
        public static void Release(SeatRecord seat)
        {
            seat.Released = true;
            seat.TokenHash = string.Empty;
            seat.PrevTokenHash = string.Empty;
            seat.PrevValidUntilUtc = null;
        }

        /// <summary>
        /// Values from 0 to 999999 are zero-padded, so 42 becomes "000042".
        /// </summary>
        public static string NewCode()
            => System.Security.Cryptography.RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");

        // Hash keyed by application + code together.
        public static string CodeHash(string applicationId, string code) => Hash(applicationId.Trim() + ":" + code.Trim());

        /// <summary>True when a fixed window (whose age is measured on the supplied clock) allows another event.</summary>
        public static bool WindowAllows(DateTimeOffset? start, int count, int max, TimeSpan window, DateTimeOffset now)
            => start is null || now - start.Value >= window || count < max;

        /// <summary>The new (start, count) after recording one event: reset when the window rolled, else advance.</summary>
        public static (DateTimeOffset Start, int Count) WindowAdd(DateTimeOffset? start, int count, TimeSpan window, DateTimeOffset now)
            => start is not null && now - start.Value < window ? (start.Value, count + 1) : (now, 1);

        /// <summary>
        /// The ceiling rounds partial seconds up: with a start at 10:00:00, a 1-hour window and now
        /// 10:59:59.2, 0.8 seconds remain and 1 is returned. Past the end, or with no start, it
        /// returns 0.
        /// </summary>
        public static int SecondsUntilWindowEnds(DateTimeOffset? start, TimeSpan window, DateTimeOffset now)
            => start is null ? 0 : Math.Max(0, (int)Math.Ceiling((start.Value + window - now).TotalSeconds));

        /// <summary>Masks an email as its first character, "•••", then the "@domain" part.</summary>
        public static string MaskEmail(string email)
        {
            if (string.IsNullOrWhiteSpace(email)) return string.Empty;
            string trimmed = email.Trim();
            int at = trimmed.IndexOf('@');
            return at < 1 ? "•••" : trimmed[0] + "•••" + trimmed[at..];
        }

        /// <summary>
        /// Null becomes empty, and the value is trimmed before it is cut, so the 64-character cap
        /// counts no edge whitespace.
        /// </summary>
        private static string TrimTo(string? value, int max)
        {
            var v = (value ?? string.Empty).Trim();
            return v.Length > max ? v[..max] : v;
        }
    }
}
