/*
 * Reorders and trims the native list of top-level navigable controls each time
 * InputManager.GetTopControls returns, so keyboard navigation follows a predictable sequence. The
 * postfix empties the list while a native popup blocks gameplay or one of several screens is still
 * pending. Otherwise it copies the result into a managed list and drops voice-settings rows.
 * Page-specific handlers then append, remove, sort and scope entries in a fixed order, and the
 * final sequence is written back into the same native list. MenuNavigationPolicy holds the generic
 * ordering rules the postfix relies on.
 */
using HarmonyLib;
using Il2CppNVLMaker;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BunnyEShopAccess;

[HarmonyPatch(typeof(InputManager), nameof(InputManager.GetTopControls))]
internal static class MenuListOrderingHandler
{
	[HarmonyPostfix]
	private static void Postfix(InputManager __instance, Il2CppSystem.Collections.Generic.List<SerializableControl> __result)
	{
		// A null result means there is no native list to edit, so the postfix does nothing.
		if (__result is null)
			return;
		// The list is emptied, so focus cannot land on controls behind the popup or loading
		// screen, in three cases: while an exit or video-skip popup is showing, during the frame
		// one was dismissed, or while any listed screen is pending.
		if (NativeExitPopupHandler.BlocksGameplay(__instance)
		 || FreeResearchLoadingHandler.IsPending(__instance)
		 || CustomShopNavigationHandler.IsPending(__instance)
		 || ChatNavigationHandler.IsPending(__instance)
		 || ReplayNavigationHandler.IsPending(__instance)
		 || WeeklyStarLoadingHandler.IsPending(__instance)
		 || WeekendNavigationHandler.IsPending(__instance)
		 || TalentMarketNavigationHandler.IsPending(__instance)
		 || OutingGameNavigationHandler.IsPending(__instance)
		 || OutingCityNavigationHandler.IsPending(__instance))
		{
			__result.Clear();
			return;
		}
		// Controls for which the voice-settings handler recognizes a row are left out. Every later
		// step works on this managed copy.
		List<SerializableControl> visibleControls = new(__result.Count);
		foreach (SerializableControl control in __result)
			if (!VoiceSettingsHandler.TryGetRow(control, out _, out _))
				visibleControls.Add(control);
		// These steps run before the generic sorts, so rows they append or remove take part in the
		// back-last and index ordering below.
		ProductNavigationHandler.AppendRows(__instance, visibleControls);
		VoiceSettingsNavigationHandler.RemoveDuplicateReturn(__instance, visibleControls);
		ProductListingHandler.RemoveActionFocus(__instance, visibleControls);
		ProductFilterHandler.Apply(__instance, visibleControls);
		QuestNavigationHandler.AppendControls(__instance, visibleControls);
		visibleControls = ReferenceSlotNavigationPolicy.Filter(visibleControls, ReferenceSlotNavigationHandler.ReadCurrentName);
		if (SaveLoadPageHandler.IsCurrentPage(__instance))
			visibleControls = SaveLoadNavigationPolicy.Order(visibleControls, SaveLoadPageHandler.OrderKey);
		// On the shop main page, controls are sorted by Index so navigation follows the native
		// layout order.
		bool isMainPage = ShopInformationHandler.TryGetMainPage(__instance, out SerializableControl mainShopLabel);
		if (isMainPage)
			visibleControls = MenuNavigationPolicy.ByNavigationIndex(visibleControls, control => control.Index);

		// Back actions are moved to the end while keeping relative order, e.g. [A, Back, B]
		// becomes [A, B, Back].
		List<SerializableControl> ordered = MenuNavigationPolicy.BackLast(visibleControls, IsBack);
		ordered = GameMenuLabelPolicy.Order(ordered, GameMenuNavigationHandler.TailRank);
		// Title actions are ranked by Index and click event, so the exit and option entries end up
		// after the rest.
		ordered = MenuNavigationPolicy.TitleActionsLast(ordered, control => control.Index,
			control => control.TryCast<ButtonControl>()?.OnClick?.AsString());
		ordered = GameMenuNavigationHandler.SaveLoadFirst(__instance, ordered);
		// On the main page, the save action is dropped and menu actions are moved after everything
		// else.
		ordered = MenuNavigationPolicy.MainActionsVisible(ordered, isMainPage,
			control => control.TryCast<ClickableControl>()?.OnEnter?.AsString());
		// Scope selectors run after all sorting, so a handler that narrows the list or puts a body
		// first sees the final order.
		ModalContentNavigationHandler.PrependBody(__instance, ordered);
		ShopInformationHandler.SelectGroup(__instance, ordered);
		ProductInformationHandler.SelectGroup(__instance, ordered);
		GameplayNoticeNavigationHandler.SelectScope(__instance, ordered);
		HistoryNavigationHandler.SelectScope(__instance, ordered);
		SalesDetailsNavigationHandler.SelectScope(__instance, ordered);
		ManualNavigationHandler.SelectScope(__instance, ordered);
		WeeklyReportNavigationHandler.SelectScope(__instance, ordered);
		FreeDailyReportNavigationHandler.SelectScope(__instance, ordered);
		FreeWeeklyReportNavigationHandler.SelectScope(__instance, ordered);
		FreeResearchNavigationHandler.SelectScope(__instance, ordered);
		EndingSummaryNavigationHandler.SelectScope(__instance, ordered);
		InitialShopDetailsNavigationHandler.SelectScope(__instance, ordered);
		CustomShopNavigationHandler.SelectScope(__instance, ordered);
		ChatNavigationHandler.SelectScope(__instance, ordered);
		ReplayNavigationHandler.SelectScope(__instance, ordered);
		WeeklyStarNavigationHandler.SelectScope(__instance, ordered);
		WeekendNavigationHandler.SelectScope(__instance, ordered);
		TalentMarketNavigationHandler.SelectScope(__instance, ordered);
		OutingGameNavigationHandler.SelectScope(__instance, ordered);
		OutingCityNavigationHandler.SelectScope(__instance, ordered);
		MarketChartNavigationHandler.SelectScope(__instance, ordered);
		NewsTrendNavigationHandler.SelectScope(__instance, ordered);
		HarvestReportNavigationHandler.SelectScope(__instance, ordered);
		PromotionSelectionNavigationHandler.SelectScope(__instance, ordered);
		ProductDetailsMessageHandler.SelectScope(__instance, ordered);
		// While an operation result is awaited, every control gathered so far is discarded before
		// the remaining handlers run.
		if (OperationResultWaitHandler.IsCurrent(__instance))
			ordered.Clear();
		DetachedMainNavigationHandler.Filter(__instance, ordered);
		MarketNavigationHandler.Order(__instance, ordered);
		MarketPurchaseHandler.SelectScope(__instance, ordered);
		ProductFilterPaneHandler.SelectScope(__instance, ordered);
		ProductFilterCheckboxHandler.Prepend(__instance, ordered);
		WarehouseCapacityNavigationHandler.Prepend(__instance, ordered);
		// Harmony passes __result by value here, so reassigning it would not reach the caller. The
		// native list is therefore refilled in place.
		__result.Clear();
		foreach (SerializableControl control in ordered)
			__result.Add(control);
	}

	/// <summary>
	/// A control counts as a back action in four cases: its click event maps to the localized back
	/// label, its enter event does, the game-menu handler describes it as standard, or a
	/// result-screen button carries the back label.
	/// </summary>
	private static bool IsBack(SerializableControl control)
	{
		ClickableControl clickable = control.TryCast<ClickableControl>();
		return MenuNavigationPolicy.IsBackEvent(clickable?.OnClick?.AsString())
			|| MenuNavigationPolicy.IsBackEvent(clickable?.OnEnter?.AsString())
			|| (GameMenuNavigationHandler.TryDescribe(control, out string _, out bool standard) && standard)
			|| (GameplayResultHandler.TryGetButtonLabel(control, out string label)
				&& label == Loc.Get("event_back"));
	}
}

internal static class MenuNavigationPolicy
{
	/// <summary>
	/// OrderBy is stable, so controls with the same Index keep their previous relative order.
	/// </summary>
	internal static List<T> ByNavigationIndex<T>(IEnumerable<T> items, Func<T, int> index)
		=> items.OrderBy(index).ToList();

	/// <summary>
	/// Stable partition: non-back items keep their order, followed by back items in their own
	/// original order.
	/// </summary>
	internal static List<T> BackLast<T>(IEnumerable<T> items, Func<T, bool> isBack)
	{
		List<T> rest = [];
		List<T> back = [];
		foreach (T item in items)
			if (isBack(item))
				back.Add(item);
			else
				rest.Add(item);
		rest.AddRange(back);
		return rest;
	}

	/// <summary>
	/// Recognizes native back buttons from their action, not mutable labels.
	/// </summary>
	internal static bool IsBackEvent(string? action)
		=> !string.IsNullOrEmpty(action) && Loc.TryGetEventLabel(action, out string label)
			&& label == Loc.Get("event_back");

	/// <summary>
	/// Ranks are 2 for Index 1013 with click event t_exit, 1 for Index 1014 with t_option, and 0
	/// otherwise. The stable sort therefore turns [Exit, Start, Option] into [Start, Option, Exit].
	/// </summary>
	internal static List<T> TitleActionsLast<T>(IEnumerable<T> items, Func<T, int> index, Func<T, string?> clickEvent)
		=> items.OrderBy(item => index(item) switch
		{
			1013 => clickEvent(item) switch { "t_exit" => 2, _ => 0 },
			1014 => clickEvent(item) switch { "t_option" => 1, _ => 0 },
			_ => 0
		}).ToList();

	internal static List<T> MainActionsVisible<T>(IEnumerable<T> items, bool isMainPage,
		Func<T, string?> enterEvent)
	{
		// Off the main page the items are returned unchanged as a fresh list.
		if (!isMainPage)
			return [.. items];
		List<T> rest = [];
		List<T> systemActions = [];
		foreach (T item in items)
		{
			string? action = enterEvent(item);
			// Items whose enter event is edubtn_save are skipped entirely, so they vanish from the
			// main page.
			if (action == "edubtn_save")
				continue;
			if (action == "edubtn_menu")
				systemActions.Add(item);
			else
				rest.Add(item);
		}

		rest.AddRange(systemActions);
		return rest;
	}

	/// <summary>
	/// Maps one NVL Maker directional request to the state’s top or bottom row only at a list boundary.
	/// </summary>
	internal static int BoundaryIndex(int count, bool home, bool end, bool navigationEnabled,
		bool textInput, bool modified)
		=> count <= 0 || home == end || !navigationEnabled || textInput || modified
			? -1 : home ? 0 : count - 1;
}
