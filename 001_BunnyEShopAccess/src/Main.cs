/*
 * MelonLoader entry point that wires the accessibility handlers into the game's frame loop.
 * Initialization sets up localization, log maintenance and the screen reader, and schedules a
 * startup announcement one second later. Each scene load resets the handlers' page state and holds
 * back input handling for two seconds; until then only log maintenance, the announcement, subtitle
 * toggling and auto dialogue run. After that delay OnUpdate builds the GameAccess-based handlers
 * once and dispatches input handlers in a fixed order. OnLateUpdate runs page handlers that read
 * state after the game's own menu logic has run. Both stop early when there is no input manager or
 * the native exit popup blocks gameplay.
 */
using Il2CppNVLMaker;
using MelonLoader;

[assembly: MelonInfo(typeof(BunnyEShopAccess.Main), "Bunny eShop accessibility", "1.0.5", "quanolor")]

namespace BunnyEShopAccess;

public sealed class Main : MelonMod
{
    /// <summary>
    /// The four nullable handlers are built together by EnsureHandlersCreated the first time a
    /// scene is ready; until then they are null, which is why scene-load resets use ?.
    /// </summary>
    private GameAccess? _gameAccess;
    private MenuFocusHandler? _menuFocusHandler;
    private DialogHandler? _dialogHandler;
    private ModalContentNavigationHandler? _modalContentNavigationHandler;
    /// <summary>
    /// Shared by SubtitleToggleHandler and the DialogHandler built later, so both work from one
    /// speech policy.
    /// </summary>
    private readonly DialogueSpeechPolicy _dialogueSpeechPolicy = new();
    private readonly TitlePageNavigationHandler _titlePageNavigationHandler = new();
    private readonly ProductNavigationHandler _productNavigationHandler = new();
    private readonly GameplayResultHandler _gameplayResultHandler = new();
    private static readonly TimeSpan StartupAnnouncementDelay = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan SceneReadyDelay = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Wall-clock time after which AnnounceStartupWhenReady may speak; set only in
    /// OnInitializeMelon.
    /// </summary>
    private DateTime _startupAnnouncementAtUtc;
    /// <summary>
    /// Pushed two seconds past each scene load; both update methods skip scene handler work until
    /// this time.
    /// </summary>
    private DateTime _sceneReadyAtUtc;
    private bool _startupAnnounced;
    /// <summary>
    /// Stays false until the first scene load, which blocks every scene handler before any scene
    /// exists.
    /// </summary>
    private bool _sceneLoaded;

    public override void OnInitializeMelon()
    {
        Loc.Initialize();
        // Runs before the screen reader is initialized; any failure is only recorded and is spoken
        // later through AnnounceStartupIssue.
        LogMaintenanceHandler.Initialize();
        ScreenReader.Initialize();
        _startupAnnouncementAtUtc = DateTime.UtcNow.Add(StartupAnnouncementDelay);
        // Reports the host's tiered compilation setting, or "default" when the runtime has no such
        // value.
        MelonLogger.Msg("Bunny eShop accessibility 1.0.5 initialized; host tiered compilation=" +
            (AppContext.GetData("System.Runtime.TieredCompilation") ?? "default") + ".");
    }

    public override void OnSceneWasLoaded(int buildIndex, string sceneName)
    {
        _sceneLoaded = true;
        // Every load restarts the wait; e.g. a load at 12:00:00 holds handler dispatch until
        // 12:00:02.
        _sceneReadyAtUtc = DateTime.UtcNow.Add(SceneReadyDelay);
        // Only state is cleared here; the handler objects built by EnsureHandlersCreated are kept
        // across scenes.
        _gameAccess?.Reset();
        _menuFocusHandler?.Reset();
        _dialogHandler?.Reset();
        _titlePageNavigationHandler.Reset();
        _modalContentNavigationHandler?.Reset();
        ShopInformationHandler.Reset();
        WarehouseCapacityNavigationHandler.Reset();
        ProductInformationHandler.Reset();
        ProductSupplementHandler.Reset();
        ProductListingHandler.Reset();
        ProductFilterHandler.Reset();
        ProductFilterPaneHandler.Reset();
        ProductDetailsMessageHandler.Reset();
        QuestNavigationHandler.Reset();
        HistoryNavigationHandler.Reset();
        SalesDetailsNavigationHandler.Reset();
        ManualNavigationHandler.Reset();
        GameplayNoticeNavigationHandler.Reset();
        ResearchNoticeWaitHandler.Reset();
        NativeExitPopupHandler.Reset();
        MarketNavigationHandler.Reset();
        MarketFilterHandler.Reset();
        MarketPurchaseHandler.Reset();
        VoiceSettingsNavigationHandler.Reset();
        OperationResultWaitHandler.Reset();
        WeeklyReportNavigationHandler.Reset();
        FreeDailyReportNavigationHandler.Reset();
        FreeWeeklyReportNavigationHandler.Reset();
        FreeResearchNavigationHandler.Reset();
        MarketChartNavigationHandler.Reset();
        FreeResearchInvestmentHandler.Reset();
        EndingSummaryNavigationHandler.Reset();
        HarvestReportNavigationHandler.Reset();
        PromotionSelectionNavigationHandler.Reset();
        GameMenuNavigationHandler.Reset();
        TitleInitialFocusHandler.Reset();
        InitialShopDetailsNavigationHandler.Reset();
        CustomShopNavigationHandler.Reset();
        ChatNavigationHandler.Reset();
        ReplayNavigationHandler.Reset();
        SubtitleVisibilityHandler.Reset();
        SubtitleAdvanceHandler.Reset();
        WeeklyStarNavigationHandler.Reset();
        WeekendNavigationHandler.Reset();
        TalentMarketNavigationHandler.Reset();
        OutingGameNavigationHandler.Reset();
        OutingCityNavigationHandler.Reset();
        NewsTrendNavigationHandler.Reset();
        SaveLoadPageHandler.Reset();
        SaveCompletionHandler.Reset();
        SaveDeleteHandler.Reset();
        AccessStateManager.Reset();
        DebugLogger.Log(LogCategory.State, $"Scene loaded: index={buildIndex}, name={sceneName}");
    }

    public override void OnUpdate()
    {
        LogMaintenanceHandler.Update();
        AnnounceStartupWhenReady();
        // Catches notices reported after the startup line has already been spoken; before that
        // point AnnounceStartupWhenReady voices them.
        if (_startupAnnounced)
            LogMaintenanceHandler.AnnounceStartupIssue();
        // Log maintenance, subtitle policy and auto advancement run even before the scene is ready.
        if (SubtitleToggleHandler.Update(_dialogueSpeechPolicy))
            _dialogHandler?.ObserveToggle();
        AutoDialogueHandler.Update(_gameAccess);
        if (!_sceneLoaded || DateTime.UtcNow < _sceneReadyAtUtc)
            return;
        // On the first ready frame this builds the handlers; after that it returns at once.
        EnsureHandlersCreated();
        // EnsureHandlersCreated sets all three together, so this returns only if creation has not
        // happened.
        if (_gameAccess == null || _menuFocusHandler == null || _dialogHandler == null)
            return;
        // Without an input manager the state is marked as waiting for the game and no handler runs
        // this frame.
        if (!_gameAccess.TryGetInputManager(out InputManager input) || input is null)
        {
            AccessStateManager.Set(AccessStateManager.State.WaitingForGame);
            return;
        }
        // The exit popup is updated first, with true for the update phase; while it blocks
        // gameplay, no later handler sees this frame's keys.
        NativeExitPopupHandler.Update(input, true);
        if (NativeExitPopupHandler.BlocksGameplay(input))
            return;
        SaveCompletionHandler.Update(input);
        _titlePageNavigationHandler.Update(input);
        SaveDeleteHandler.Update(input);
        HistoryNavigationHandler.Update(input);
        SalesDetailsNavigationHandler.Update(input);
        ManualNavigationHandler.Update(input);
        MainPageNavigationHandler.Update(input);
        DetachedMainNavigationHandler.Update(input);
        MainMenuShortcutHandler.Update(input);
        GameplayNoticeNavigationHandler.Update(input, true);
        ResearchNoticeWaitHandler.Update(input);
        _productNavigationHandler.Update(_gameAccess, input);
        ProductFilterHandler.Update(input);
        ShopInformationHandler.Update(_gameAccess, input);
        ProductDetailsMessageHandler.Update(input);
        // Checkbox toggles take precedence over the filter pane and product information.
        if (!ProductFilterCheckboxHandler.HandleHorizontal(input) &&
            !ProductFilterPaneHandler.Update(input))
            ProductInformationHandler.Update(input);
        // OperationResultWaitHandler gets its update pass here with true; its late pass runs from
        // OnLateUpdate only after a gameplay result.
        OperationResultWaitHandler.Update(input, true);
        MenuBoundaryNavigationHandler.Update(input);
        SettingsSliderHandler.Update(input);
        MarketPurchaseHandler.HandleHorizontal(input);
        VoiceSettingsNavigationHandler.HandleHorizontal(input);
        FreeResearchInvestmentHandler.HandleHorizontal(input);
        MarketChartNavigationHandler.HandleHorizontal(input);
        // The dialog handler's observer methods are passed in so that manual subtitle reads are
        // recorded by it.
        ManualSubtitleHandler.Update(input,
            _dialogHandler.ObserveManualRead,
            _dialogHandler.ObserveManualTipRead);
        _dialogHandler.Update(input, false);
        SubtitleAdvanceHandler.Update(input);
    }

    /// <summary>
    /// Unlike OnUpdate, this neither builds handlers nor sets the waiting state, so it does nothing
    /// until OnUpdate has built them after the scene delay.
    /// </summary>
    public override void OnLateUpdate()
    {
        if (!_sceneLoaded || DateTime.UtcNow < _sceneReadyAtUtc ||
            _gameAccess == null || _menuFocusHandler == null)
            return;
        if (!_gameAccess.TryGetInputManager(out InputManager input) || input is null)
            return;
        // Same popup guard as in OnUpdate, with false for the late phase.
        NativeExitPopupHandler.Update(input, false);
        if (NativeExitPopupHandler.BlocksGameplay(input))
            return;
        SubtitleVisibilityHandler.Update(input);
        _modalContentNavigationHandler?.Update(input);
        WeeklyReportNavigationHandler.Update(input);
        FreeDailyReportNavigationHandler.Update(input);
        FreeWeeklyReportNavigationHandler.Update(input);
        FreeResearchNavigationHandler.Update(input);
        FreeResearchInvestmentHandler.Update(input);
        EndingSummaryNavigationHandler.Update(input);
        HarvestReportNavigationHandler.Update(_gameAccess, input);
        PromotionSelectionNavigationHandler.Update(_gameAccess, input);
        GameplayNoticeNavigationHandler.Update(input, false);
        GameMenuNavigationHandler.Update(input);
        TitleInitialFocusHandler.Update(input);
        InitialShopDetailsNavigationHandler.Update(input);
        CustomShopNavigationHandler.Update(input);
        ChatNavigationHandler.Update(input);
        ReplayNavigationHandler.Update(input);
        WeeklyStarNavigationHandler.Update(input);
        WeekendNavigationHandler.Update(input);
        TalentMarketNavigationHandler.Update(input);
        OutingGameNavigationHandler.Update(input);
        OutingCityNavigationHandler.Update(input);
        MarketChartNavigationHandler.Update(input);
        NewsTrendNavigationHandler.Update(input);
        MarketNavigationHandler.Update(input);
        MarketPurchaseHandler.Update(input);
        ProductFilterPaneHandler.LateUpdate(_gameAccess, input);
        ProductFilterCheckboxHandler.LateUpdate(_gameAccess, input);
        WarehouseCapacityNavigationHandler.Update(input);
        // Re-read live product information after the native menu logic has run.
        ProductInformationHandler.RefreshLive(input);
        // Menu focus is announced after the page handlers and the live product refresh, so it
        // reads the state they left.
        _menuFocusHandler.Update(input);
        ProductNavigationHandler.AnnounceSelection(input);
        // The late operation-result pass runs only when the gameplay result handler returns true.
        if (_gameplayResultHandler.Update(_gameAccess, input))
            OperationResultWaitHandler.Update(input, false);
    }

    public override void OnApplicationQuit()
    {
        // Whether quitting shuts the screen reader down is left to ApplicationShutdownPolicy for
        // this signal.
        if (ApplicationShutdownPolicy.ShouldShutdownScreenReader(
            ApplicationShutdownPolicy.Signal.QuitRequested))
            ScreenReader.Shutdown();
    }

    public override void OnDeinitializeMelon()
    {
        // Log maintenance stops first, then the policy is asked again, this time for the
        // deinitializing signal.
        LogMaintenanceHandler.Stop();
        if (ApplicationShutdownPolicy.ShouldShutdownScreenReader(
            ApplicationShutdownPolicy.Signal.MelonDeinitializing))
            ScreenReader.Shutdown();
    }

    /// <summary>
    /// OnUpdate calls this every frame; the flag and the one-second time make the announcement
    /// happen once, at the first frame after the delay.
    /// </summary>
    private void AnnounceStartupWhenReady()
    {
        if (_startupAnnounced || DateTime.UtcNow < _startupAnnouncementAtUtc)
            return;
        _startupAnnounced = true;
        ScreenReader.Say(Loc.Get("mod_loaded"), true);
        // Speaks only when old-log maintenance reported a problem.
        LogMaintenanceHandler.AnnounceStartupIssue();
    }

    /// <summary>
    /// Builds the shared GameAccess and the handlers that depend on it, once; later calls return
    /// because _gameAccess is set. SubtitleAdvanceHandler receives the same DialogHandler instance
    /// that Main keeps.
    /// </summary>
    private void EnsureHandlersCreated()
    {
        if (_gameAccess != null)
            return;
        _gameAccess = new GameAccess();
        _modalContentNavigationHandler = new ModalContentNavigationHandler(_gameAccess);
        MenuLabelResolver labelResolver = new(_gameAccess);
        _menuFocusHandler = new MenuFocusHandler(labelResolver, _gameAccess);
        _dialogHandler = new DialogHandler(_gameAccess, _dialogueSpeechPolicy);
        SubtitleAdvanceHandler.Initialize(_dialogHandler);
    }

    /// <summary>
    /// Fixed at true: the property has no setter and no other assignment.
    /// </summary>
    public static bool DebugMode { get; } = true;
}
