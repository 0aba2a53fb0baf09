/*
 * Declares the app's saved per-user values as typed properties on ApplicationSettingsBase. Every
 * property reads and writes the base indexer through two helpers, and those helpers use the
 * property's own name as the key. When nothing has been stored yet, the settings provider converts
 * the DefaultSettingValue text into the property's type. Setting a property changes only the copy
 * in memory, and the values are written out when the base class's Save is called. No property
 * checks or clamps what it is given, so any range rules belong to the code that reads the value.
 */
using System.Configuration;
using System.Runtime.CompilerServices;

namespace JalteTo.App.Properties;

/// <summary>
/// The per-user settings store (user.config under %LOCALAPPDATA%, one copy per app version).
/// <see cref="SettingsUpgradeRequired"/> starts true in every new version, so the first launch
/// carries the previous version's values forward once (App.OnStartup). One user-scoped setting
/// per value UserSettings keeps; the API keys are held here only in their protected form.
/// </summary>
internal sealed partial class Settings : ApplicationSettingsBase
{
    /// <summary>The one synchronized instance the app reads and saves.</summary>
    public static Settings Default { get; } = (Settings)Synchronized(new Settings());

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so that name is the stored key.
    /// Renaming a property changes the key, and a value saved under the old name will no longer be
    /// read back. The indexer returns an object, and the cast unboxes it to the declared type.
    /// </summary>
    private T Get<T>([CallerMemberName] string name = "") => (T)this[name];
    /// <summary>
    /// The value is boxed and passed to the base indexer. That raises the base class's
    /// SettingChanging event before the change and PropertyChanged after it.
    /// </summary>
    private void Set(object value, [CallerMemberName] string name = "") => this[name] = value;

    /// <summary>
    /// The default is True, so any new store starts with this flag set.
    /// </summary>
    [UserScopedSetting, DefaultSettingValue("True")] public bool SettingsUpgradeRequired { get => Get<bool>(); set => Set(value); }
    [UserScopedSetting, DefaultSettingValue("False")] public bool DisclaimerAccepted { get => Get<bool>(); set => Set(value); }
    [UserScopedSetting, DefaultSettingValue("False")] public bool SkipDisclaimer { get => Get<bool>(); set => Set(value); }
    [UserScopedSetting, DefaultSettingValue("False")] public bool WizardCompleted { get => Get<bool>(); set => Set(value); }
    [UserScopedSetting, DefaultSettingValue("False")] public bool DemoMode { get => Get<bool>(); set => Set(value); }
    [UserScopedSetting, DefaultSettingValue("")] public string AccountEmail { get => Get<string>(); set => Set(value); }
    [UserScopedSetting, DefaultSettingValue("")] public string FirstName { get => Get<string>(); set => Set(value); }
    [UserScopedSetting, DefaultSettingValue("")] public string DemoTransactionId { get => Get<string>(); set => Set(value); }
    [UserScopedSetting, DefaultSettingValue("")] public string DataFolderPath { get => Get<string>(); set => Set(value); }
    [UserScopedSetting, DefaultSettingValue("False")] public bool UsePortableMode { get => Get<bool>(); set => Set(value); }
    [UserScopedSetting, DefaultSettingValue("")] public string SubscriptionStatus { get => Get<string>(); set => Set(value); }
    [UserScopedSetting, DefaultSettingValue("")] public string SubscriptionLastChecked { get => Get<string>(); set => Set(value); }
    [UserScopedSetting, DefaultSettingValue("False")] public bool UseTradier { get => Get<bool>(); set => Set(value); }
    [UserScopedSetting, DefaultSettingValue("False")] public bool UseAlpacaRealtime { get => Get<bool>(); set => Set(value); }
    [UserScopedSetting, DefaultSettingValue("False")] public bool UseFmpRealtime { get => Get<bool>(); set => Set(value); }
    [UserScopedSetting, DefaultSettingValue("False")] public bool UseTiingoRealtime { get => Get<bool>(); set => Set(value); }
    [UserScopedSetting, DefaultSettingValue("False")] public bool CompareRealtimeFeeds { get => Get<bool>(); set => Set(value); }
    [UserScopedSetting, DefaultSettingValue("True")] public bool BackupFeedOnStall { get => Get<bool>(); set => Set(value); }
    [UserScopedSetting, DefaultSettingValue("False")] public bool LogProfileIcons { get => Get<bool>(); set => Set(value); }
    [UserScopedSetting, DefaultSettingValue("False")] public bool LogSignals { get => Get<bool>(); set => Set(value); }
    /// <summary>
    /// Any int is stored exactly as given. Negative or zero day counts are not rejected here.
    /// </summary>
    [UserScopedSetting, DefaultSettingValue("30")] public int KeepDailyFilesDays { get => Get<int>(); set => Set(value); }
    /// <summary>
    /// The theme is stored as free text with "Dark" as its default. Matching it against the known
    /// themes happens in the reader.
    /// </summary>
    [UserScopedSetting, DefaultSettingValue("Dark")] public string DialogTheme { get => Get<string>(); set => Set(value); }
    [UserScopedSetting, DefaultSettingValue("False")] public bool AutoBuildDaily { get => Get<bool>(); set => Set(value); }
    [UserScopedSetting, DefaultSettingValue("False")] public bool AutoBuildWeekly { get => Get<bool>(); set => Set(value); }
    [UserScopedSetting, DefaultSettingValue("False")] public bool AutoBuildHistory { get => Get<bool>(); set => Set(value); }
    [UserScopedSetting, DefaultSettingValue("candles")] public string ChartStyle { get => Get<string>(); set => Set(value); }
    /// <summary>
    /// Like the other int settings, this holds whatever number the caller sets.
    /// </summary>
    [UserScopedSetting, DefaultSettingValue("0")] public int ChartCandleMinutes { get => Get<int>(); set => Set(value); }
    [UserScopedSetting, DefaultSettingValue("True")] public bool ChartShowVwap { get => Get<bool>(); set => Set(value); }
    [UserScopedSetting, DefaultSettingValue("True")] public bool ChartShowVolume { get => Get<bool>(); set => Set(value); }
    /// <summary>
    /// These setters store the string they are handed without changing it. Protecting a key before
    /// storing it, and unprotecting it after reading, is up to the caller.
    /// </summary>
    [UserScopedSetting, DefaultSettingValue("")] public string FmpApiKey { get => Get<string>(); set => Set(value); }
    [UserScopedSetting, DefaultSettingValue("")] public string TradierToken { get => Get<string>(); set => Set(value); }
    [UserScopedSetting, DefaultSettingValue("")] public string AlpacaApiKey { get => Get<string>(); set => Set(value); }
    [UserScopedSetting, DefaultSettingValue("")] public string AlpacaSecretKey { get => Get<string>(); set => Set(value); }
    [UserScopedSetting, DefaultSettingValue("")] public string TiingoToken { get => Get<string>(); set => Set(value); }
    /// <summary>
    /// The Paddle identifiers are plain strings. An empty string is what a store with nothing saved
    /// yet returns.
    /// </summary>
    [UserScopedSetting, DefaultSettingValue("")] public string PaddleCustomerId { get => Get<string>(); set => Set(value); }
    [UserScopedSetting, DefaultSettingValue("")] public string PaddleSubscriptionId { get => Get<string>(); set => Set(value); }
    [UserScopedSetting, DefaultSettingValue("")] public string PaddleTransactionId { get => Get<string>(); set => Set(value); }
    [UserScopedSetting, DefaultSettingValue("")] public string PaddlePriceId { get => Get<string>(); set => Set(value); }
    /// <summary>
    /// The colours are kept as text such as "#0F1419". Nothing here checks the format, so a
    /// malformed value is stored as is.
    /// </summary>
    [UserScopedSetting, DefaultSettingValue("#0F1419")] public string DashboardBackground { get => Get<string>(); set => Set(value); }
    [UserScopedSetting, DefaultSettingValue("#161C24")] public string TickerCardBackground { get => Get<string>(); set => Set(value); }
    [UserScopedSetting, DefaultSettingValue("False")] public bool DarkCardText { get => Get<bool>(); set => Set(value); }
    [UserScopedSetting, DefaultSettingValue("True")] public bool BoldTickerName { get => Get<bool>(); set => Set(value); }
    [UserScopedSetting, DefaultSettingValue("False")] public bool BoldDailyChange { get => Get<bool>(); set => Set(value); }
    /// <summary>
    /// The weight and the two height values are stored as small ints, not font objects. Any limit
    /// on their range has to come from the reader.
    /// </summary>
    [UserScopedSetting, DefaultSettingValue("2")] public int PriceChangeWeight { get => Get<int>(); set => Set(value); }
    [UserScopedSetting, DefaultSettingValue("0")] public int PriceChangeHeight { get => Get<int>(); set => Set(value); }
    [UserScopedSetting, DefaultSettingValue("0")] public int TickerHeight { get => Get<int>(); set => Set(value); }
    [UserScopedSetting, DefaultSettingValue("")] public string EmptyChipFill { get => Get<string>(); set => Set(value); }
    /// <summary>
    /// These colour settings are each kept as one packed string. Reading the individual entries out
    /// of it is done elsewhere, and an empty string is the starting value.
    /// </summary>
    [UserScopedSetting, DefaultSettingValue("")] public string PriceHighlightColors { get => Get<string>(); set => Set(value); }
    [UserScopedSetting, DefaultSettingValue("")] public string DiscussionTagColors { get => Get<string>(); set => Set(value); }
    [UserScopedSetting, DefaultSettingValue("")] public string EmptyChipText { get => Get<string>(); set => Set(value); }
    [UserScopedSetting, DefaultSettingValue("")] public string SectionStocksText { get => Get<string>(); set => Set(value); }
    [UserScopedSetting, DefaultSettingValue("")] public string SectionCryptoText { get => Get<string>(); set => Set(value); }
    [UserScopedSetting, DefaultSettingValue("False")] public bool BoldColumnTitles { get => Get<bool>(); set => Set(value); }
    [UserScopedSetting, DefaultSettingValue("True")] public bool ShowHoverTooltips { get => Get<bool>(); set => Set(value); }
    [UserScopedSetting, DefaultSettingValue("False")] public bool ShowLocalTime { get => Get<bool>(); set => Set(value); }
    /// <summary>
    /// The gaps are saved as given, with 8 as the default.
    /// </summary>
    [UserScopedSetting, DefaultSettingValue("8")] public int CardSideGap { get => Get<int>(); set => Set(value); }
    [UserScopedSetting, DefaultSettingValue("8")] public int CardRowGap { get => Get<int>(); set => Set(value); }
    /// <summary>
    /// The layout is stored as text. An unrecognised value goes through unchanged until whatever
    /// reads it normalises it.
    /// </summary>
    [UserScopedSetting, DefaultSettingValue("four")] public string DashboardLayout { get => Get<string>(); set => Set(value); }
    [UserScopedSetting, DefaultSettingValue("False")] public bool SetupsCollapsed { get => Get<bool>(); set => Set(value); }
    [UserScopedSetting, DefaultSettingValue("False")] public bool DiscussionCollapsed { get => Get<bool>(); set => Set(value); }
    [UserScopedSetting, DefaultSettingValue("False")] public bool ConvergenceCollapsed { get => Get<bool>(); set => Set(value); }
    /// <summary>
    /// The widget icon colours are stored as one opaque packed string.
    /// </summary>
    [UserScopedSetting, DefaultSettingValue("")] public string WidgetIconColors { get => Get<string>(); set => Set(value); }
    [UserScopedSetting, DefaultSettingValue("")] public string AppearanceTemplateName { get => Get<string>(); set => Set(value); }
    /// <summary>
    /// The cap is stored here with a default of 2000, but it is not applied here.
    /// </summary>
    [UserScopedSetting, DefaultSettingValue("2000")] public int SetupListMax { get => Get<int>(); set => Set(value); }
    [UserScopedSetting, DefaultSettingValue("True")] public bool RealtimeFetchEnabled { get => Get<bool>(); set => Set(value); }
    /// <summary>
    /// The poll and window values are all independent ints. Nothing here checks that a start value
    /// comes before its stop value, or that poll intervals are positive.
    /// </summary>
    [UserScopedSetting, DefaultSettingValue("15")] public int RealtimePollSeconds { get => Get<int>(); set => Set(value); }
    [UserScopedSetting, DefaultSettingValue("960")] public int RealtimeStopMinutes { get => Get<int>(); set => Set(value); }
    [UserScopedSetting, DefaultSettingValue("True")] public bool PremarketFetchEnabled { get => Get<bool>(); set => Set(value); }
    [UserScopedSetting, DefaultSettingValue("240")] public int PremarketStartMinutes { get => Get<int>(); set => Set(value); }
    [UserScopedSetting, DefaultSettingValue("570")] public int PremarketStopMinutes { get => Get<int>(); set => Set(value); }
    [UserScopedSetting, DefaultSettingValue("60")] public int PremarketPollSeconds { get => Get<int>(); set => Set(value); }
    /// <summary>
    /// The four slice lengths are separate settings with no rule tying them to each other.
    /// </summary>
    [UserScopedSetting, DefaultSettingValue("30")] public int SessionSliceOpenMinutes { get => Get<int>(); set => Set(value); }
    [UserScopedSetting, DefaultSettingValue("60")] public int SessionSliceMidMorningMinutes { get => Get<int>(); set => Set(value); }
    [UserScopedSetting, DefaultSettingValue("60")] public int SessionSliceAfternoonMinutes { get => Get<int>(); set => Set(value); }
    [UserScopedSetting, DefaultSettingValue("30")] public int SessionSliceCloseMinutes { get => Get<int>(); set => Set(value); }
    /// <summary>
    /// This is stored as one string, and an empty string is what an unset store returns.
    /// </summary>
    [UserScopedSetting, DefaultSettingValue("")] public string HorizonTicks { get => Get<string>(); set => Set(value); }
    /// <summary>
    /// The sharing mode is stored as a string with "off" as its default. The three share toggles
    /// below it are separate booleans.
    /// </summary>
    [UserScopedSetting, DefaultSettingValue("off")] public string SharingMode { get => Get<string>(); set => Set(value); }
    [UserScopedSetting, DefaultSettingValue("False")] public bool ShareFluxScoring { get => Get<bool>(); set => Set(value); }
    [UserScopedSetting, DefaultSettingValue("False")] public bool ShareTradeIdeas { get => Get<bool>(); set => Set(value); }
    [UserScopedSetting, DefaultSettingValue("False")] public bool ShareGlobalChat { get => Get<bool>(); set => Set(value); }
    /// <summary>
    /// The username is stored exactly as entered, with no trimming or validation here.
    /// </summary>
    [UserScopedSetting, DefaultSettingValue("")] public string CommunityUsername { get => Get<string>(); set => Set(value); }
}
