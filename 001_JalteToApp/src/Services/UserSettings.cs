/*
 * Backs the IAppSettings interface with the per-user application settings store. Each property
 * reads and writes the setting that has the property's own name, through the shared Get and Set
 * helpers. A value set here changes only the in-memory store, and nothing reaches disk until Save;
 * ClearDisclaimer and ClearSubscription each call Save once, after all their edits. The five key
 * and token properties pass through SecretProtector, so values written through them are stored in
 * base64 DPAPI form and read back as plain text only for the same Windows user on the same PC.
 * Other services read these values, such as DataFolder.Resolve with UsePortableMode and
 * DataFolderPath, and HorizonDefaults.Migrate with HorizonTicks.
 */
using System.Runtime.CompilerServices;
using JalteTo.Core.Security;
using JalteTo.Core.Settings;

namespace JalteTo.App.Services;

/// <summary>
/// The app's <see cref="IAppSettings"/>: every value lives in the per-user
/// <see cref="Properties.Settings"/> store under the same name, so a value set here stays in
/// memory until <see cref="Save"/>. The API keys and tokens are kept protected on this PC
/// (<see cref="SecretProtector"/>): the store holds only their protected form.
/// </summary>
public sealed class UserSettings : IAppSettings
{
    /// <summary>
    /// Every instance shares this one default store, so an unsaved change made through one
    /// UserSettings object is seen by any other in the same process.
    /// </summary>
    private static Properties.Settings S => Properties.Settings.Default;

    /// <summary>
    /// CallerMemberName fills name with the calling property's name, so each property maps to the
    /// setting of that name. A property renamed without a matching setting fails at its first read
    /// or write, and a setting of another type fails the cast to T.
    /// </summary>
    private static T Get<T>([CallerMemberName] string name = "") => (T)S[name];
    /// <summary>
    /// A null value is stored as an empty string, so string settings written as null read back as
    /// "" rather than null. The value-type properties never pass null.
    /// </summary>
    private static void Set(object? value, [CallerMemberName] string name = "") => S[name] = value ?? "";

    public bool DisclaimerAccepted { get => Get<bool>(); set => Set(value); }
    public bool SkipDisclaimer { get => Get<bool>(); set => Set(value); }
    public bool WizardCompleted { get => Get<bool>(); set => Set(value); }
    public bool DemoMode { get => Get<bool>(); set => Set(value); }
    public string AccountEmail { get => Get<string>(); set => Set(value); }
    public string FirstName { get => Get<string>(); set => Set(value); }
    public string DemoTransactionId { get => Get<string>(); set => Set(value); }
    /// <summary>
    /// DataFolder.Resolve treats a blank or whitespace-only value as no folder chosen and resolves
    /// a relative path against the program folder. UsePortableMode on the next line overrides this
    /// value when it is true.
    /// </summary>
    public string DataFolderPath { get => Get<string>(); set => Set(value); }
    public bool UsePortableMode { get => Get<bool>(); set => Set(value); }
    public string SubscriptionStatus { get => Get<string>(); set => Set(value); }
    public string SubscriptionLastChecked { get => Get<string>(); set => Set(value); }
    public bool UseTradier { get => Get<bool>(); set => Set(value); }
    public bool UseAlpacaRealtime { get => Get<bool>(); set => Set(value); }
    public bool UseFmpRealtime { get => Get<bool>(); set => Set(value); }
    public bool UseTiingoRealtime { get => Get<bool>(); set => Set(value); }
    public bool CompareRealtimeFeeds { get => Get<bool>(); set => Set(value); }
    public bool BackupFeedOnStall { get => Get<bool>(); set => Set(value); }
    public bool LogProfileIcons { get => Get<bool>(); set => Set(value); }
    public bool LogSignals { get => Get<bool>(); set => Set(value); }
    public int KeepDailyFilesDays { get => Get<int>(); set => Set(value); }
    public string DialogTheme { get => Get<string>(); set => Set(value); }
    public bool AutoBuildDaily { get => Get<bool>(); set => Set(value); }
    public bool AutoBuildWeekly { get => Get<bool>(); set => Set(value); }
    public bool AutoBuildHistory { get => Get<bool>(); set => Set(value); }
    public string ChartStyle { get => Get<string>(); set => Set(value); }
    public int ChartCandleMinutes { get => Get<int>(); set => Set(value); }
    public bool ChartShowVwap { get => Get<bool>(); set => Set(value); }
    public bool ChartShowVolume { get => Get<bool>(); set => Set(value); }
    /// <summary>
    /// The getter unprotects on every read, so a value saved under another Windows account or PC
    /// reads as "". The setter trims before protecting, so "  abc " is stored as Protect("abc"). A
    /// whitespace-only key is stored as "", not as protected bytes.
    /// </summary>
    public string FmpApiKey { get => SecretProtector.Unprotect(Get<string>()); set => Set(SecretProtector.Protect(value?.Trim())); }
    public string TradierToken { get => SecretProtector.Unprotect(Get<string>()); set => Set(SecretProtector.Protect(value?.Trim())); }
    public string AlpacaApiKey { get => SecretProtector.Unprotect(Get<string>()); set => Set(SecretProtector.Protect(value?.Trim())); }
    public string AlpacaSecretKey { get => SecretProtector.Unprotect(Get<string>()); set => Set(SecretProtector.Protect(value?.Trim())); }
    public string TiingoToken { get => SecretProtector.Unprotect(Get<string>()); set => Set(SecretProtector.Protect(value?.Trim())); }
    public string PaddleCustomerId { get => Get<string>(); set => Set(value); }
    public string PaddleSubscriptionId { get => Get<string>(); set => Set(value); }
    public string PaddleTransactionId { get => Get<string>(); set => Set(value); }
    public string PaddlePriceId { get => Get<string>(); set => Set(value); }
    public string DashboardBackground { get => Get<string>(); set => Set(value); }
    public string TickerCardBackground { get => Get<string>(); set => Set(value); }
    public bool DarkCardText { get => Get<bool>(); set => Set(value); }
    public bool BoldTickerName { get => Get<bool>(); set => Set(value); }
    public bool BoldDailyChange { get => Get<bool>(); set => Set(value); }
    public int PriceChangeWeight { get => Get<int>(); set => Set(value); }
    public int PriceChangeHeight { get => Get<int>(); set => Set(value); }
    public int TickerHeight { get => Get<int>(); set => Set(value); }
    public string EmptyChipFill { get => Get<string>(); set => Set(value); }
    public string PriceHighlightColors { get => Get<string>(); set => Set(value); }
    public string DiscussionTagColors { get => Get<string>(); set => Set(value); }
    public string EmptyChipText { get => Get<string>(); set => Set(value); }
    public string SectionStocksText { get => Get<string>(); set => Set(value); }
    public string SectionCryptoText { get => Get<string>(); set => Set(value); }
    public bool BoldColumnTitles { get => Get<bool>(); set => Set(value); }
    public bool ShowHoverTooltips { get => Get<bool>(); set => Set(value); }
    public bool ShowLocalTime { get => Get<bool>(); set => Set(value); }
    public int CardSideGap { get => Get<int>(); set => Set(value); }
    public int CardRowGap { get => Get<int>(); set => Set(value); }
    public string DashboardLayout { get => Get<string>(); set => Set(value); }
    public bool SetupsCollapsed { get => Get<bool>(); set => Set(value); }
    public bool DiscussionCollapsed { get => Get<bool>(); set => Set(value); }
    public bool ConvergenceCollapsed { get => Get<bool>(); set => Set(value); }
    public string WidgetIconColors { get => Get<string>(); set => Set(value); }
    public string AppearanceTemplateName { get => Get<string>(); set => Set(value); }
    public int SetupListMax { get => Get<int>(); set => Set(value); }
    public bool RealtimeFetchEnabled { get => Get<bool>(); set => Set(value); }
    public int RealtimePollSeconds { get => Get<int>(); set => Set(value); }
    public int RealtimeStopMinutes { get => Get<int>(); set => Set(value); }
    public bool PremarketFetchEnabled { get => Get<bool>(); set => Set(value); }
    public int PremarketStartMinutes { get => Get<int>(); set => Set(value); }
    public int PremarketStopMinutes { get => Get<int>(); set => Set(value); }
    public int PremarketPollSeconds { get => Get<int>(); set => Set(value); }
    public int SessionSliceOpenMinutes { get => Get<int>(); set => Set(value); }
    public int SessionSliceMidMorningMinutes { get => Get<int>(); set => Set(value); }
    public int SessionSliceAfternoonMinutes { get => Get<int>(); set => Set(value); }
    public int SessionSliceCloseMinutes { get => Get<int>(); set => Set(value); }
    /// <summary>
    /// HorizonDefaults.Migrate rewrites this value as ';'-joined KEY=source pairs. It appends a
    /// default pair for each key the value does not yet name, then saves.
    /// </summary>
    public string HorizonTicks { get => Get<string>(); set => Set(value); }
    public string SharingMode { get => Get<string>(); set => Set(value); }
    public bool ShareFluxScoring { get => Get<bool>(); set => Set(value); }
    public bool ShareTradeIdeas { get => Get<bool>(); set => Set(value); }
    public bool ShareGlobalChat { get => Get<bool>(); set => Set(value); }
    public string CommunityUsername { get => Get<string>(); set => Set(value); }

    /// <summary>
    /// Persists the in-memory values to the per-user settings file. None of the property setters
    /// call this themselves; only the two Clear methods below do.
    /// </summary>
    public void Save() => S.Save();

    /// <summary>Clears the disclaimer acceptance and its "don't ask again", and saves.</summary>
    public void ClearDisclaimer()
    {
        // Both flags are cleared before the single Save, so neither the acceptance nor the skip
        // choice survives the write.
        DisclaimerAccepted = false;
        SkipDisclaimer = false;
        Save();
    }

    /// <summary>Clears the local subscription state and the Paddle ids, and saves. The disclaimer,
    /// wizard and data folder stay as they are.</summary>
    public void ClearSubscription()
    {
        // Empty strings are written, which matches what Set stores for null. The demo transaction
        // id is cleared along with the Paddle ids, while keys, tokens and display settings stay as
        // they are.
        SubscriptionStatus = "";
        SubscriptionLastChecked = "";
        PaddleCustomerId = "";
        PaddleSubscriptionId = "";
        PaddleTransactionId = "";
        PaddlePriceId = "";
        DemoTransactionId = "";
        // A single Save after all seven fields, so the cleared subscription state is persisted
        // together.
        Save();
    }
}
