/*
 * Runs each frame to decide whether the focused menu control should be spoken again, and what to
 * say. Before speaking it waits for a set of loading or pending screens, then builds a snapshot of
 * the focus. The snapshot holds the control pointer, the checkbox value and the focus revisions of
 * the handlers that own the control. Speech happens only when that snapshot or the resolved label
 * changes. Controls whose context can change without moving focus are re-read at most every 100
 * ms. The label comes from MenuLabelResolver, and Reset clears the snapshot so the next Update
 * speaks again.
 */
using System;
using Il2CppNVLMaker;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace BunnyEShopAccess;

/// <summary>
/// 菜单导航朗读处理器
/// 当用户在菜单中导航时，读取焦点控件的实际文字，解决语音总是落后一拍的问题
/// </summary>
public sealed class MenuFocusHandler
{
    private readonly MenuLabelResolver _labelResolver;
    private readonly FocusContextHandler _contextHandler;
    /// <summary>
    /// The fields below form the last spoken snapshot. They are updated together only after a label
    /// is accepted, so a frame that returns early is retried on a later frame.
    /// </summary>
    private IntPtr _lastFocusPointer = IntPtr.Zero;
    private bool? _lastCheckValue;
    /// <summary>
    /// The earliest time at which a control with changing context may be re-read while the focus
    /// snapshot is unchanged.
    /// </summary>
    private DateTime _nextContextPoll = DateTime.MinValue;
    private string _lastLabel = string.Empty;
    private long _lastHistoryRevision;
    private long _lastSalesRevision;
    private long _lastManualRevision;
    private long _lastPurchaseRevision;
    private long _lastFilterRevision;
    private long _lastChartRevision;
    private long _lastOutingCityRevision;
    private long _lastOutingGameRevision;
    private long _lastChatRevision;
    private long _lastGameMenuRevision;
    private long _lastProductDetailsRevision;
    private long _lastShopInformationRevision;
    private long _lastProductInformationRevision;

    public MenuFocusHandler(MenuLabelResolver labelResolver, GameAccess gameAccess)
    {
        _labelResolver = labelResolver;
        _contextHandler = new FocusContextHandler(gameAccess);
    }

    /// <summary>
    /// 检测菜单焦点变化并朗读
    /// </summary>
    public void Update(InputManager inputManager)
    {
        // While any of these screens is still loading or settling, nothing is spoken and the
        // snapshot is kept as it is.
        if (FreeResearchLoadingHandler.IsPending(inputManager)) return;
        if (CustomShopNavigationHandler.IsPending(inputManager)) return;
        if (ChatNavigationHandler.IsPending(inputManager)) return;
        if (WeeklyStarLoadingHandler.IsPending(inputManager)) return;
        if (WeekendNavigationHandler.IsPending(inputManager)) return;
        if (TalentMarketNavigationHandler.IsPending(inputManager) ||
            TalentMarketNavigationHandler.IsResult(inputManager)) return;
        if (OutingGameNavigationHandler.IsPending(inputManager)) return;
        if (OutingCityNavigationHandler.IsPending(inputManager)) return;
        if (SaveDeleteHandler.IsStaleListSpeech(inputManager)) return;
        if (ReplayNavigationHandler.IsPending(inputManager)) return;
        if (ProductFilterPaneHandler.SuppressSpeech(inputManager)) return;

        var currentFocus = inputManager._focus;
        IntPtr currentFocusPointer = GameAccess.PointerOf(currentFocus);

        // A lost focus is recorded as zero, so the next real focus always counts as a change.
        if (currentFocusPointer == IntPtr.Zero)
        {
            // 焦点被清空（不应该发生，但做防护）
            _lastFocusPointer = IntPtr.Zero;
            AccessStateManager.Set(AccessStateManager.State.ReadyWithoutFocus);
            return;
        }

        AccessStateManager.Set(AccessStateManager.State.Navigating);

        if (currentFocus == null)
        {
            return;
        }

        // The value is null for a control that is not a checkbox, so toggling a checkbox counts as
        // a change but other controls are unaffected.
        bool? checkValue = currentFocus.TryCast<CheckBoxControl>()?.Value;
        // Each revision counts only while its handler owns the focused control, and is otherwise
        // 0. This means a revision bump on another screen does not re-trigger speech here.
        long historyRevision = HistoryNavigationHandler.IsBody(currentFocus) ? HistoryNavigationHandler.FocusRevision : 0L;
        long salesRevision = SalesDetailsNavigationHandler.IsBody(currentFocus) ? SalesDetailsNavigationHandler.FocusRevision : 0L;
        long manualRevision = ManualNavigationHandler.IsBody(currentFocus) ? ManualNavigationHandler.FocusRevision : 0L;
        long purchaseRevision = MarketPurchaseHandler.IsBody(currentFocus) ? MarketPurchaseHandler.FocusRevision : 0L;
        long filterRevision = ProductFilterPaneHandler.IsAnchor(currentFocus) ? ProductFilterPaneHandler.FocusRevision : 0L;
        long chartRevision = MarketChartNavigationHandler.IsBody(currentFocus) ? MarketChartNavigationHandler.FocusRevision : 0L;
        long cityRevision = OutingCityNavigationHandler.IsInformation(currentFocus) ? OutingCityNavigationHandler.FocusRevision : 0L;
        long outingGameRevision = OutingGameNavigationHandler.IsAnchor(currentFocus) ? OutingGameNavigationHandler.FocusRevision : 0L;
        long chatRevision = ChatNavigationHandler.IsAnchor(currentFocus) ? ChatNavigationHandler.FocusRevision : 0L;
        // The game menu revision is always compared, whatever control has focus.
        long gameMenuRevision = GameMenuNavigationHandler.FocusRevision;
        long productDetailsRevision = ProductDetailsMessageHandler.IsBody(currentFocus) ? ProductDetailsMessageHandler.FocusRevision : 0L;
        // This is compared to the stored value directly, so any change to the product information
        // revision forces a re-read.
        bool productInformationChanged = ProductInformationHandler.FocusRevision != _lastProductInformationRevision;
        bool unchanged = currentFocusPointer == _lastFocusPointer &&
            checkValue == _lastCheckValue &&
            historyRevision == _lastHistoryRevision &&
            salesRevision == _lastSalesRevision &&
            manualRevision == _lastManualRevision &&
            purchaseRevision == _lastPurchaseRevision &&
            filterRevision == _lastFilterRevision &&
            chartRevision == _lastChartRevision &&
            cityRevision == _lastOutingCityRevision &&
            outingGameRevision == _lastOutingGameRevision &&
            chatRevision == _lastChatRevision &&
            !productInformationChanged &&
            gameMenuRevision == _lastGameMenuRevision &&
            productDetailsRevision == _lastProductDetailsRevision &&
            ShopInformationHandler.FocusRevision == _lastShopInformationRevision;

        DateTime now = DateTime.UtcNow;
        bool hintMayChange = FocusContextHandler.HasActionHint(currentFocus);
        bool contextMayChange = ReplayNavigationHandler.IsChoice(currentFocus) ||
            CustomShopNavigationHandler.IsTrait(currentFocus) ||
            MarketPurchaseHandler.IsBody(currentFocus) ||
            MarketNavigationHandler.IsProduct(currentFocus) ||
            MarketFilterHandler.IsAction(currentFocus) ||
            MarketFilterHandler.IsEmptyAnchor(currentFocus) ||
            hintMayChange ||
            WarehouseCapacityNavigationHandler.IsInformation(currentFocus) ||
            ModalContentNavigationHandler.IsBody(currentFocus) ||
            ProductNavigationHandler.IsProductRow(currentFocus) ||
            ShopInformationHandler.IsInformation(currentFocus) ||
            PromotionSelectionNavigationHandler.IsProduct(currentFocus) ||
            ProductFilterPaneHandler.IsAnchor(currentFocus) ||
            ProductInformationHandler.IsInformation(currentFocus);
        // An unchanged control is skipped unless its context may change and the 100 ms poll
        // interval has passed.
        if (unchanged && (!contextMayChange || now < _nextContextPoll))
        {
            // 控件未变化，且无需重新读取上下文
            return;
        }

        // Returning here leaves the snapshot and poll time untouched, so the same focus is checked
        // again next frame once the game's own text is ready.
        bool officialContextPending =
            FocusContextHandler.IsActionHintPending(currentFocus) ||
            QuestNavigationHandler.IsPending(currentFocus) ||
            MarketChartNavigationHandler.IsPending(inputManager, currentFocus) ||
            ShopWeeklyIncomeHandler.IsPending(inputManager, currentFocus) ||
            OutingCollectionHandler.IsPending(inputManager, currentFocus) ||
            WarehouseCapacityStatusHandler.IsPending(inputManager, currentFocus) ||
            MarketRetailPriceHandler.IsPending(inputManager, currentFocus) ||
            MarketPurchaseHandler.IsQuotePending(inputManager, currentFocus);
        if (officialContextPending)
        {
            return;
        }
        // The next poll is scheduled only after the pending checks pass, which keeps the 100 ms
        // interval between real reads.
        _nextContextPoll = DateTime.UtcNow.AddMilliseconds(100);

        // 获取控件在导航顺序中的位置（用于调试）
        int navigationId = inputManager.GetNav();

        string label = _labelResolver.Resolve(currentFocus, navigationId);
        // The extra context is read only for controls with an action hint. Other changing controls
        // get their new text from the label resolver itself.
        string context = hintMayChange
            ? _contextHandler.Read(inputManager, currentFocus)
            : string.Empty;
        if (context.Length > 0)
        {
            label = Loc.Get("focus_with_context", label, context);
        }

        // 相同控件本轮读出的标题没有变化时说明假缓存尚未刷新，短暂等待下一帧。
        // 标题变化本身就是有效变化，不能因为两次控件指针相同而永久压制朗读。
        if (unchanged && label == _lastLabel)
        {
            return;
        }

        // From this point the change is accepted, so the whole snapshot is stored before the
        // announcement is built.
        _lastLabel = label;
        _lastFocusPointer = currentFocusPointer;
        _lastCheckValue = checkValue;
        _lastHistoryRevision = historyRevision;
        _lastSalesRevision = salesRevision;
        _lastManualRevision = manualRevision;
        _lastPurchaseRevision = purchaseRevision;
        _lastFilterRevision = filterRevision;
        _lastChartRevision = chartRevision;
        _lastOutingCityRevision = cityRevision;
        _lastOutingGameRevision = outingGameRevision;
        _lastChatRevision = chatRevision;
        _lastGameMenuRevision = gameMenuRevision;
        _lastProductDetailsRevision = productDetailsRevision;
        _lastShopInformationRevision = ShopInformationHandler.FocusRevision;
        _lastProductInformationRevision = ProductInformationHandler.FocusRevision;

        // The position is used only in the debug log below and never affects what is spoken.
        var position = FindPosition(inputManager, currentFocusPointer);
        string announcement = SaveDeleteHandler.CompleteAnnouncement(
            inputManager,
            FocusAnnouncementFormatter.Format(label));
        DebugLogger.Log(LogCategory.Handler, "MenuFocus",
            $"uid={currentFocus.UID}, navigation={navigationId}, position={position.index}/{position.count}");

        // When product information can be reviewed, speech is held back unless that information
        // changed or Right Arrow was just pressed. A gameplay notice body is never spoken from
        // here.
        bool reviewOpening = ProductInformationHandler.CanReview(inputManager) &&
                             !productInformationChanged && !Input.GetKeyDown(KeyCode.RightArrow);
        if (!GameplayNoticeNavigationHandler.IsBody(currentFocus) && !reviewOpening)
            ScreenReader.Say(announcement, true);
    }

    /// <summary>
    /// After a reset, the next Update treats the current focus as new and speaks it, even if it is
    /// the same control.
    /// </summary>
    public void Reset()
    {
        _lastFocusPointer = IntPtr.Zero;
        _lastCheckValue = null;
        _lastLabel = string.Empty;
        _nextContextPoll = DateTime.MinValue;
        _lastHistoryRevision = 0;
        _lastSalesRevision = 0;
        _lastManualRevision = 0;
        _lastPurchaseRevision = 0;
        _lastFilterRevision = 0;
        _lastChartRevision = 0;
        _lastOutingCityRevision = 0;
        _lastOutingGameRevision = 0;
        _lastChatRevision = 0;
        _lastGameMenuRevision = 0;
        _lastProductDetailsRevision = 0;
        _lastShopInformationRevision = 0;
        _lastProductInformationRevision = 0;
    }

    /// <summary>
    /// 查找控件在导航列表中的位置（用于调试日志）
    /// </summary>
    private static (int index, int count) FindPosition(InputManager inputManager, IntPtr focusPointer)
    {
        // Gives a 1-based position, or (0, count) when the control is not in the list. For
        // example, the third of five controls gives (3, 5), and no nav list gives (0, 0).
        if (inputManager._navs == null)
        {
            return (0, 0);
        }

        int count = inputManager._navs.Count;
        for (int i = 0; i < count; i++)
        {
            var control = inputManager._navs[i];
            if (control != null && GameAccess.PointerOf(control) == focusPointer)
            {
                return (i + 1, count);
            }
        }
        return (0, count);
    }
}
