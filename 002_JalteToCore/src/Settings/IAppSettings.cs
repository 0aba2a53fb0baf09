/*
 * Defines the read-write contract for the application's settings: disclaimer and wizard flags,
 * account and subscription fields, feed choices and credentials, dashboard appearance, Setups-feed
 * timing and sharing options. Every property has a getter and a setter, so any code holding the
 * interface can change any value. Besides the properties, the interface declares only three
 * methods. Nothing here says whether a setter persists on its own, so callers should not assume a
 * change is kept without Save.
 */
namespace JalteTo.Core.Settings;

/// <summary>
/// Configurable application settings.
/// </summary>
public interface IAppSettings
{
    bool   DisclaimerAccepted  { get; set; }   // user has agreed to the product disclaimer
    bool   SkipDisclaimer      { get; set; }   // don't ask again
    bool   WizardCompleted     { get; set; }
    bool   DemoMode            { get; set; }
    string AccountEmail        { get; set; }
    string FirstName           { get; set; }
    string DemoTransactionId   { get; set; }
    string DataFolderPath        { get; set; }   // root for data/trades
    bool   UsePortableMode       { get; set; }
    string SubscriptionStatus    { get; set; }
    /// <summary>
    /// Held as a string rather than a date type, so any parsing and formatting is left to the
    /// implementation and its callers.
    /// </summary>
    string SubscriptionLastChecked { get; set; }
    bool   UseTradier { get; set; }
    bool   UseAlpacaRealtime { get; set; }
    bool   UseFmpRealtime    { get; set; }
    bool   UseTiingoRealtime { get; set; }
    bool   CompareRealtimeFeeds { get; set; }
    bool   BackupFeedOnStall    { get; set; }
    bool   LogProfileIcons      { get; set; }
    bool   LogSignals           { get; set; }
    /// <summary>
    /// An int count of days; the interface sets no range, so zero or negative values are not ruled
    /// out here.
    /// </summary>
    int    KeepDailyFilesDays     { get; set; }
    string DialogTheme            { get; set; }
    bool   AutoBuildDaily         { get; set; }
    bool   AutoBuildWeekly        { get; set; }
    bool   AutoBuildHistory       { get; set; }
    string ChartStyle             { get; set; }
    int    ChartCandleMinutes     { get; set; }
    bool   ChartShowVwap          { get; set; }
    bool   ChartShowVolume        { get; set; }
    /// <summary>
    /// API keys and tokens are plain strings with public getters, readable wherever the interface
    /// is passed.
    /// </summary>
    string FmpApiKey              { get; set; }
    string TradierToken           { get; set; }
    string AlpacaApiKey           { get; set; }
    string AlpacaSecretKey        { get; set; }
    string TiingoToken            { get; set; }

    // Paddle identifiers
    string PaddleCustomerId       { get; set; }
    string PaddleSubscriptionId   { get; set; }
    string PaddleTransactionId    { get; set; }
    string PaddlePriceId          { get; set; }

    // Dashboard look & feel
    string DashboardBackground   { get; set; }
    string TickerCardBackground  { get; set; }
    bool   DarkCardText          { get; set; }
    bool   BoldTickerName        { get; set; }
    bool   BoldDailyChange       { get; set; }
    int    PriceChangeWeight     { get; set; }
    int    PriceChangeHeight     { get; set; }
    int    TickerHeight          { get; set; }
    string EmptyChipFill         { get; set; }
    /// <summary>
    /// These names are plural but each is a single string, and this interface does not fix how
    /// entries are separated.
    /// </summary>
    string PriceHighlightColors  { get; set; }
    string DiscussionTagColors   { get; set; }
    string EmptyChipText         { get; set; }
    string SectionStocksText     { get; set; }
    string SectionCryptoText     { get; set; }
    bool   BoldColumnTitles      { get; set; }
    bool   ShowHoverTooltips     { get; set; }
    bool   ShowLocalTime         { get; set; }
    int    CardSideGap           { get; set; }
    int    CardRowGap            { get; set; }
    string DashboardLayout       { get; set; }
    bool   SetupsCollapsed       { get; set; }   // persisted Setups column collapse state
    bool   DiscussionCollapsed   { get; set; }   // persisted Discussion column collapse state
    bool   ConvergenceCollapsed  { get; set; }   // persisted Convergence column collapse state
    string WidgetIconColors      { get; set; }
    string AppearanceTemplateName { get; set; }

    // Setups-column feed controls
    int    SetupListMax           { get; set; }
    bool   RealtimeFetchEnabled   { get; set; }
    /// <summary>
    /// Poll intervals are in seconds and the start, stop and slice values are in minutes, as the
    /// names state; no bounds are enforced here.
    /// </summary>
    int    RealtimePollSeconds    { get; set; }
    int    RealtimeStopMinutes    { get; set; }
    bool   PremarketFetchEnabled  { get; set; }
    int    PremarketStartMinutes  { get; set; }
    int    PremarketStopMinutes   { get; set; }
    int    PremarketPollSeconds   { get; set; }
    int    SessionSliceOpenMinutes      { get; set; }
    int    SessionSliceMidMorningMinutes { get; set; }
    int    SessionSliceAfternoonMinutes { get; set; }
    int    SessionSliceCloseMinutes     { get; set; }
    string HorizonTicks                 { get; set; }

    // Profile Sharing
    string SharingMode            { get; set; }
    bool   ShareFluxScoring       { get; set; }
    bool   ShareTradeIdeas        { get; set; }
    bool   ShareGlobalChat        { get; set; }
    string CommunityUsername      { get; set; }

    /// <summary>
    /// The only persistence call declared here; whether setters or the Clear methods write without
    /// it is left to implementations.
    /// </summary>
    void Save();
    void ClearDisclaimer();
    void ClearSubscription();
}
