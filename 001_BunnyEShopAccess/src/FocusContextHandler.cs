/*
 * Supplies the context spoken after a focused control: the applied hint for hint controls, or the
 * question a yes/no button answers. Hint readiness depends on call order. The Focus prefix clears
 * _hintFocus when a hint control gains focus. The ApplyText postfix then stores that control's
 * pointer once text 2401 is applied, so Read returns the hint only after it was written for the
 * current focus. For confirmation buttons, Read collects the visible labels of the topmost modal.
 */
using HarmonyLib;
using Il2CppNVLMaker;
using System;
using UnityEngine;

namespace BunnyEShopAccess;

internal sealed class FocusContextHandler
{
	private readonly GameAccess _access;
	internal FocusContextHandler(GameAccess access){_access=access;}
	internal static bool IsConfirmation(SerializableControl control)
	{
		// A control counts as a confirmation when its OnClick event maps to the localized yes or
		// no label.
		string? action=control.TryCast<ClickableControl>()?.OnClick?.AsString();
		return action!=null&&Loc.TryGetEventLabel(action,out string text)&&
			(text==Loc.Get("event_yes")||text==Loc.Get("event_no"));
	}
	/// <summary>
	/// Native pointer of the hint control for which text 2401 has been applied since its focus
	/// began; zero right after BeginFocus.
	/// </summary>
	private static nint _hintFocus;
	internal static bool HasActionHint(SerializableControl control)
	{
		string? action=control.TryCast<ClickableControl>()?.OnEnter?.AsString();
		// Hint controls are the two edusub2 hint actions, any action with a nonzero research
		// level, and price hints.
		return action=="edusub2_hint1"||action=="edusub2_hint2"||
			ResearchStatusFormatter.LevelIndex(action)!=0||AdvertisingPriceFormatter.IsPriceHint(action);
	}
	internal static void BeginFocus(SerializableControl control)
	{if(HasActionHint(control))_hintFocus=IntPtr.Zero;}
	internal static void TextApplied(TextSpriteExControl text)
	{
		// Only text 2401 carries the hint; other text updates are ignored.
		if(text.Index!=2401)return;
		SerializableControl? focus=text._controller.GetInput()?._focus;
		if(focus!=null&&HasActionHint(focus))_hintFocus=GameAccess.PointerOf(focus);
	}
	/// <summary>
	/// True while a focused hint control still waits for its hint text 2401 to be applied.
	/// </summary>
	internal static bool IsActionHintPending(SerializableControl? focus)
		=>focus!=null&&HasActionHint(focus)&&_hintFocus!=GameAccess.PointerOf(focus);
	/// <summary>
	/// The context of a control: the applied hint of a hint control (with the research level from the
	/// HUD, or only the fee when it can be read), or the question a yes/no choice answers. Empty when
	/// there is none.
	/// </summary>
	internal string Read(InputManager input,SerializableControl? control)
	{
		if(control==null)return string.Empty;
		Controller controller=input._controller;
		if(HasActionHint(control))
		{
			TextSpriteControl? hint=controller.GetSprite(2401)?.TryCast<TextSpriteControl>();
			// Empty while the hint is still pending for this control or the hint sprite is missing
			// or hidden.
			if(_hintFocus!=GameAccess.PointerOf(control)||hint==null||!hint||!hint.Visible)return string.Empty;
			string action=control.TryCast<ClickableControl>()!.OnEnter!.AsString();
			string text=TextSanitizer.Clean(hint._text);
			int level=ResearchStatusFormatter.LevelIndex(action);
			// A research level combines the HUD status with the hint; otherwise a readable fee
			// replaces the hint text.
			if(level!=0)
				return ResearchStatusFormatter.Format(EducationStatusHandler.ReadHud(controller,controller.GetSprite(2000),level),text);
			return AdvertisingPriceFormatter.TryRead(action,hint._text,out string price)?price:text;
		}
		if(!IsConfirmation(control)||input._modals==null||input._modals.Count==0)return string.Empty;
		// The question is every visible label of the topmost modal outside its buttons, in index order.
		int top=input._modals[input._modals.Count-1];
		SerializableControl? root=control;
		while(root!=null&&root.UID!=top)root=root.ParentControl;
		if(root==null)return string.Empty;
		List<TextSpriteControl> labels=[];
		foreach(TextSpriteControl label in _access.FindAll<TextSpriteControl>())
			if(label.Visible&&label.gameObject.activeInHierarchy&&TitlePageNavigationHandler.BelongsTo(label,root)
				&&!InsideButton(label,root)&&TextSanitizer.Clean(label._text).Length!=0)
				labels.Add(label);
		labels.Sort((a,b)=>a.Index.CompareTo(b.Index));
		// Labels are joined with the ideographic full stop.
		return string.Join("。",labels.Select(label=>TextSanitizer.Clean(label._text)));
	}
	internal static bool InsideButton(SerializableControl text,SerializableControl root)
	{
		// Stops before root; a Button or CheckBox ancestor marks the text as a button caption,
		// which is left out of the question.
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
