/*
 * Tracks PopupManager's exit and video-skip confirmation panels and reads them aloud. Show patches
 * call Opened, which records the popup and panel and speaks the question. The HidePopups prefix
 * calls Closing, which stamps the frame so BlocksGameplay still reports a block during the frame
 * the popup disappears. Update re-detects a panel not yet observed and can let arrow, Home and End
 * keys move a review row among question, Yes and No. The confirm-key prefix hands the press to
 * ExitPopupNavigationPolicy for that row and marks the key handled.
 */
using HarmonyLib;
using Il2CppNVLMaker;
using UnityEngine;

namespace BunnyEShopAccess;

internal static class NativeExitPopupHandler
{
	/// <summary>
	/// Together with _observedPanel, identifies the panel already announced, so the same popup is
	/// not opened again on every frame.
	/// </summary>
	private static PopupManager? _observed;
	private static GameObject? _observedPanel;
	private static ExitPopupNavigationPolicy.Row _row = ExitPopupNavigationPolicy.Row.Question;
	/// <summary>
	/// Frame of the last dismissal; -1 matches no frame, since Time.frameCount does not go
	/// negative.
	/// </summary>
	private static int _dismissedFrame = -1;

	internal static void Reset()
	{
		_observed = null;
		_observedPanel = null;
		_row = ExitPopupNavigationPolicy.Row.Question;
		_dismissedFrame = -1;
	}

	/// <summary>
	/// Owns only the title exit confirmation and the system VideoSkip confirmation.
	/// </summary>
	private static GameObject? GetPanel(PopupManager? popup)
	{
		// The exit panel is checked before the video-skip panel, so if both were active the exit
		// panel would win.
		if (popup is null || !popup || !popup.IsShowing())
			return null;
		if (popup._exitPanel is not null && popup._exitPanel && popup._exitPanel.activeInHierarchy)
			return popup._exitPanel;
		if (popup._videoSkipPanel is not null && popup._videoSkipPanel && popup._videoSkipPanel.activeInHierarchy)
			return popup._videoSkipPanel;
		return null;
	}

	/// <summary>
	/// Both native pointers must match, so switching to the other panel of the same popup counts as
	/// a new opening and is announced.
	/// </summary>
	private static bool IsObserved(PopupManager popup, GameObject panel)
		=> GameAccess.PointerOf(_observed) == GameAccess.PointerOf(popup)
			&& GameAccess.PointerOf(_observedPanel) == GameAccess.PointerOf(panel);

	/// <summary>
	/// Clears the synchronous hide dispatch that remains inside the Confirm call.
	/// </summary>
	internal static bool BlocksGameplay(InputManager input)
		=> _dismissedFrame == Time.frameCount
			|| input._controller._popupMgr?.IsShowing() == true;

	internal static void Opened(PopupManager popup)
	{
		GameObject? panel = GetPanel(popup);
		if (panel is null)
			return;
		_observed = popup;
		_observedPanel = panel;
		// Each opening starts the review back at the question row.
		_row = ExitPopupNavigationPolicy.Row.Question;
		SayCurrent(popup, panel);
		DebugLogger.Log(LogCategory.Handler, "NativeExitPopup",
			$"Opened; panel={(GameAccess.PointerOf(panel) == GameAccess.PointerOf(popup._videoSkipPanel) ? "VideoSkip" : "Exit")}; initial row=Question.");
	}

	internal static void Closing(PopupManager popup)
	{
		// Hiding a popup whose panels are both inactive leaves the dismissal stamp untouched.
		if (GetPanel(popup) is null)
			return;
		_dismissedFrame = Time.frameCount;
		_observed = null;
		_observedPanel = null;
		DebugLogger.Log(LogCategory.Handler, "NativeExitPopup", "Closing; consume the dismissal frame.");
	}

	internal static void Update(InputManager input, bool reviewKeys = false)
	{
		PopupManager popup = input._controller._popupMgr;
		GameObject? panel = GetPanel(popup);
		if (panel is null)
		{
			_observed = null;
			_observedPanel = null;
			return;
		}
		if (!IsObserved(popup, panel))
			Opened(popup);
		// Without reviewKeys, Update only tracks the panel. Keys are also ignored while the window
		// is unfocused or a modifier is held.
		if (!reviewKeys || !Application.isFocused || MenuBoundaryNavigationHandler.HasModifier())
			return;
		bool previous = Input.GetKeyDown(KeyCode.UpArrow), next = Input.GetKeyDown(KeyCode.DownArrow);
		bool home = Input.GetKeyDown(KeyCode.Home), end = Input.GetKeyDown(KeyCode.End);
		// Opposite keys pressed together cancel out. Down alone gives a delta of +1, Up alone -1,
		// and Home or End alone gives delta 0 with the boundary flag set.
		if ((previous != next) || (home != end))
		{
			_row = ExitPopupNavigationPolicy.Move(_row, previous == next ? 0 : previous ? -1 : 1,
				home, end);
			SayCurrent(popup, panel);
			DebugLogger.Log(LogCategory.Handler, "NativeExitPopup", $"Review row={_row}");
		}
	}

	private static void SayCurrent(PopupManager popup, GameObject panel)
	{
		if (_row != ExitPopupNavigationPolicy.Row.Question)
		{
			ScreenReader.Say(Loc.Get(_row == ExitPopupNavigationPolicy.Row.Yes ? "event_yes" : "event_no"), true);
			return;
		}
		string message = TextSanitizer.Clean(popup.GetTextFromPanel(panel));
		if (message.Length == 0)
		{
			DebugLogger.Warning("Native confirmation panel has no readable question.");
			ScreenReader.Say(Loc.Get("native_confirmation_unavailable"), true);
			return;
		}
		ScreenReader.Say(Loc.Get("dialog_text", message), true);
	}

	/// <summary>
	/// The Controller postfix toggles focus-mode popups after this override; intercepting it would stop exit.
	/// </summary>
	internal static bool Confirm(Controller controller)
	{
		PopupManager popup = controller._popupMgr;
		GameObject? panel = GetPanel(popup);
		// With no panel showing, the press is claimed only during the dismissal frame, so the key
		// that closed the popup is not passed on to the game.
		if (panel is null)
			return _dismissedFrame == Time.frameCount;
		if (!IsObserved(popup, panel))
			Opened(popup);
		// The key is still reported as handled without pressing any button.
		if (!Application.isFocused || MenuBoundaryNavigationHandler.HasModifier())
			return true;
		var decision = ExitPopupNavigationPolicy.Confirm(_row);
		DebugLogger.Log(LogCategory.Handler, "NativeExitPopup", $"Confirm decision={decision}");
		// Any decision other than Yes or No presses nothing, but the key is still consumed.
		if (decision == ExitPopupNavigationPolicy.Decision.Yes)
			popup.OnButtonYes();
		else if (decision == ExitPopupNavigationPolicy.Decision.No)
			popup.OnButtonNo();
		return true;
	}
}

[HarmonyPatch(typeof(PopupManager), nameof(PopupManager.ShowExitPopups))]
internal static class NativeExitPopupShownPatch
{
	[HarmonyPostfix]
	private static void Postfix(PopupManager __instance) => NativeExitPopupHandler.Opened(__instance);
}

[HarmonyPatch(typeof(PopupManager), nameof(PopupManager.ShowVideoSkipPopups))]
internal static class NativeVideoSkipPopupShownPatch
{
	[HarmonyPostfix]
	private static void Postfix(PopupManager __instance) => NativeExitPopupHandler.Opened(__instance);
}

[HarmonyPatch(typeof(PopupManager), nameof(PopupManager.HidePopups))]
internal static class NativeExitPopupClosingPatch
{
	[HarmonyPrefix]
	private static void Prefix(PopupManager __instance) => NativeExitPopupHandler.Closing(__instance);
}

[HarmonyPatch(typeof(Controller), nameof(Controller.OnConfirmKeyOverride))]
internal static class NativeExitPopupConfirmPatch
{
	[HarmonyPrefix]
	private static bool Prefix(Controller __instance, ref bool __result)
	{
		// A true result makes the prefix report the key handled and skip the native override;
		// false lets the native method run.
		if (!NativeExitPopupHandler.Confirm(__instance))
			return true;
		__result = true;
		return false;
	}
}
