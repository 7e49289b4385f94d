/*
 * Puts a readable body label ahead of native Yes/No confirmations and two report-style content
 * pages, so it is reached and announced first. Each Update drops cached rows whose Unity objects
 * are gone, then looks for a confirmation among the top controls. If it finds one, it picks the
 * question label inside the topmost modal; otherwise it falls back to a report or after-sales
 * body. The body is cached by native pointer and entered into navigation once per new body. The
 * static Rows cache is shared with the ordering postfix through PrependBody, with the Focus prefix
 * that skips native focusing of a cached body, and with the confirm prefix. TryGetLabel builds the
 * spoken text according to the row's kind.
 */
using Il2CppNVLMaker;
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BunnyEShopAccess;

/// <summary>
/// Announces ordinary confirmation text before native Yes/No without materializing placeholder links.
/// </summary>
internal sealed class ModalContentNavigationHandler
{
	private enum ContentKind { Question, Report, AfterSales }

	private readonly GameAccess _access;
	/// <summary>
	/// Keyed by the body label's native pointer and static, so the static helpers and Harmony
	/// patches can query it without an instance.
	/// </summary>
	private static readonly Dictionary<IntPtr, ContentRow> Rows = [];
	/// <summary>
	/// Replaced by each constructor call; TryGetLabel uses it for question rows, so construction
	/// must happen first.
	/// </summary>
	private static FocusContextHandler _context = null!;
	/// <summary>
	/// Remembers which body already received initial focus, so EnterNav runs once per body rather
	/// than every frame.
	/// </summary>
	private IntPtr _activeBody;

	internal ModalContentNavigationHandler(GameAccess access)
	{
		_access = access;
		_context = new(access);
	}

	internal void Update(InputManager input)
	{
		if (input._navs is null || input._modals is null || !input.EnableNavigation)
		{
			// Forgetting the active body means the same body is focused again when navigation
			// returns.
			_activeBody = IntPtr.Zero;
			return;
		}
		// Unity's bool conversion is false for destroyed objects. Stale keys are collected first
		// because a Dictionary cannot be changed while it is being enumerated.
		List<IntPtr> stale = [];
		foreach (KeyValuePair<IntPtr, ContentRow> pair in Rows)
			if (!pair.Value.Body || !pair.Value.Root)
				stale.Add(pair.Key);
		foreach (IntPtr pointer in stale)
			Rows.Remove(pointer);
		ContentRow? row = null;
		// The list from GetTopControls is returned to the native ListPool in finally, even if the
		// scan throws. Only the first confirmation control found is used.
		Il2CppSystem.Collections.Generic.List<SerializableControl>? controls = input.GetTopControls();
		try
		{
			if (controls is not null)
				foreach (SerializableControl control in controls)
					if (FocusContextHandler.IsConfirmation(control))
					{
						row = FindQuestion(input, control);
						break;
					}
		}
		finally
		{
			if (controls is not null)
				Il2CppNVLMaker.ListPool<SerializableControl>.Release(controls);
		}
		// Descendant links in these two child content pages would steal the initial body announcement.
		if (row is null && GameplayResultHandler.TryGetReportBody(input, out TextSpriteControl report, out SerializableControl reportRoot))
			row = new(report, reportRoot, null, ContentKind.Report);
		if (row is null && AfterSalesContentHandler.TryGetBody(input, out TextSpriteControl afterSales, out SerializableControl afterSalesRoot))
			row = new(afterSales, afterSalesRoot, null, ContentKind.AfterSales);
		if (row is null)
		{
			_activeBody = IntPtr.Zero;
			return;
		}
		IntPtr bodyPointer = GameAccess.PointerOf(row.Body);
		// The row is stored on every frame, even for an unchanged body, so its Root and Choice
		// stay current.
		Rows[bodyPointer] = row;
		if (_activeBody == bodyPointer)
			return;
		_activeBody = bodyPointer;
		bool entered = input.EnterNav(row.Body);
		DebugLogger.Log(LogCategory.Handler, "ModalContent", $"initial body={row.Body.Index}, entered={entered}");
		// When the body cannot take focus, the user is told by speech instead of being left on a
		// silent modal.
		if (!entered)
		{
			DebugLogger.Warning("The native modal body could not receive initial focus.");
			ScreenReader.Say(Loc.Get("modal_focus_failed"), true);
		}
	}

	/// <summary>
	/// Walks up the parent chain from the choice to the control whose UID is the last entry of
	/// _modals, the topmost modal. A question row already cached for that root is reused while its
	/// body is still navigable. Otherwise the visible, non-empty label with the lowest Index that
	/// belongs to the owner and sits outside its buttons is chosen, e.g. Index 3 over Index 7.
	/// </summary>
	private ContentRow? FindQuestion(InputManager input, SerializableControl choice)
	{
		if (input._modals is null || input._modals.Count == 0)
			return null;
		int root = input._modals[input._modals.Count - 1];
		SerializableControl? owner = choice;
		while (owner is not null && owner.UID != root)
			owner = owner.ParentControl;
		// The choice is not inside the topmost modal, so no question is attached to it.
		if (owner is null)
			return null;
		foreach (ContentRow row in Rows.Values)
			if (row.Choice is not null && GameAccess.PointerOf(row.Root) == GameAccess.PointerOf(owner)
				&& row.Body && input.IsValidNav(row.Body))
				return row;
		TextSpriteControl? best = null;
		foreach (TextSpriteControl label in _access.FindAll<TextSpriteControl>())
			if (label.Visible && label.gameObject.activeInHierarchy && input.IsValidNav(label)
				&& TitlePageNavigationHandler.BelongsTo(label, owner) && !FocusContextHandler.InsideButton(label, owner)
				&& TextSanitizer.Clean(label._text).Length != 0)
				if (best is null || label.Index < best.Index)
					best = label;
		return best is null ? null : new(best, owner, choice, ContentKind.Question);
	}

	internal static void PrependBody(InputManager input, List<SerializableControl> controls)
	{
		foreach (ContentRow row in Rows.Values)
			if (row.Body && row.Root && input.IsValidNav(row.Body))
			{
				// Only the first valid body is moved to the top; if several exist, dictionary
				// order decides. Removing first prevents duplicates.
				controls.RemoveAll(control => GameAccess.PointerOf(control) == GameAccess.PointerOf(row.Body));
				controls.Insert(0, row.Body);
				return;
			}
	}

	internal static bool IsBody(SerializableControl? control)
		=> control is not null && Rows.ContainsKey(GameAccess.PointerOf(control));

	internal static bool TryGetLabel(SerializableControl control, out string label)
	{
		label = string.Empty;
		if (!Rows.TryGetValue(GameAccess.PointerOf(control), out ContentRow? row))
			return false;
		// Report and after-sales rows are read from their root through their own handlers.
		// Question rows are read by the focus context together with the chosen control.
		label = row.Kind switch
		{
			ContentKind.Report => GameplayResultHandler.ReadReport(row.Root),
			ContentKind.AfterSales => AfterSalesContentHandler.ReadRequest(row.Root),
			_ => _context.Read(control._controller.GetInput(), row.Choice)
		};
		return true;
	}

	internal void Reset()
	{
		Rows.Clear();
		_activeBody = IntPtr.Zero;
	}

	private sealed record ContentRow(TextSpriteControl Body, SerializableControl Root,
		SerializableControl? Choice, ContentKind Kind);
}

[HarmonyLib.HarmonyPatch(typeof(InputManager), nameof(InputManager.Focus))]
internal static class ModalContentFocusPatch
{
	/// <summary>
	/// Returning false skips native Focus for any cached body; the body is reached through EnterNav
	/// and list order instead.
	/// </summary>
	[HarmonyLib.HarmonyPrefix]
	private static bool Prefix(SerializableControl sc) => !ModalContentNavigationHandler.IsBody(sc);
}

[HarmonyLib.HarmonyPatch(typeof(InputManager), nameof(InputManager.UpdateNavigation))]
internal static class ModalContentConfirmPatch
{
	[HarmonyLib.HarmonyPrefix]
	private static bool Prefix(InputManager __instance)
	{
		// The native UpdateNavigation runs unchanged unless navigation is on, focus is on a cached
		// body, and confirm is pressed without cancel. In that case Consume's result decides
		// whether the original runs.
		if (!__instance.EnableNavigation || !ModalContentNavigationHandler.IsBody(__instance._focus)
			|| __instance.CancelKeyPressed() || !__instance.ConfirmKeyPressed())
			return true;
		return ReadOnlyConfirmationHandler.Consume(__instance, "ModalContent");
	}
}
