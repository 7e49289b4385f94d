using HarmonyLib;
using Il2CppNVLMaker;
using System;
using UnityEngine;

namespace BunnyEShopAccess;

internal sealed class FocusContextHandler
{
	private readonly GameAccess _access;
	internal FocusContextHandler(GameAccess access){_access=access;}
	/// <summary>
	/// True only when the click event's label equals the localized yes or no text.
	/// </summary>
	internal static bool IsConfirmation(SerializableControl control)
	{
		string? action=control.TryCast<ClickableControl>()?.OnClick?.AsString();
		return action!=null&&Loc.TryGetEventLabel(action,out string text)&&
			(text==Loc.Get("event_yes")||text==Loc.Get("event_no"));
	}
	/// <summary>
	/// Pointer of the focused hint control whose hint text 2401 has been applied. Zero until that
	/// happens.
	/// </summary>
	private static nint _hintFocus;
	internal static bool HasActionHint(SerializableControl control)
	{
		string? action=control.TryCast<ClickableControl>()?.OnEnter?.AsString();
		return action=="edusub2_hint1"||action=="edusub2_hint2"||
			ResearchStatusFormatter.LevelIndex(action)!=0||AdvertisingPriceFormatter.IsPriceHint(action);
	}
	internal static void BeginFocus(SerializableControl control)
	{if(HasActionHint(control))_hintFocus=IntPtr.Zero;}
	internal static void TextApplied(TextSpriteExControl text)
	{
		if(text.Index!=2401)return;
		SerializableControl? focus=text._controller.GetInput()?._focus;
		if(focus!=null&&HasActionHint(focus))_hintFocus=GameAccess.PointerOf(focus);
	}
	internal static bool InsideButton(SerializableControl text,SerializableControl root)
	{
		// Walks ancestors and stops below root, or at the top if root is not an ancestor.
		for(SerializableControl? parent=text.ParentControl;parent!=null&&parent.UID!=root.UID;parent=parent.ParentControl)
			if(parent.TryCast<ButtonControl>()!=null||parent.TryCast<CheckBoxControl>()!=null)return true;
		return false;
	}
}

[HarmonyPatch(typeof(InputManager),nameof(InputManager.Focus))]
internal static class ActionHintFocusPatch
{
	[HarmonyPrefix]
	private static void Prefix(SerializableControl sc,bool focus){if(focus)FocusContextHandler.BeginFocus(sc);}
}

[HarmonyPatch(typeof(TextSpriteExControl),nameof(TextSpriteExControl.ApplyText))]
internal static class ActionHintTextPatch
{
	[HarmonyPostfix]
	private static void Postfix(TextSpriteExControl __instance)=>FocusContextHandler.TextApplied(__instance);
}
