/*
 * Recognises the native ending-summary page and turns it into a fixed list of readable rows.
 * TryGetPage accepts the page only while the top script is macro_shoptitle or macro_free_ending, a
 * click wait is active, sprite 3000 is the root, sprite 3001 shows ending_frame, and every row
 * text can be read. Update enters the page once per root, which is remembered in _page. It
 * registers the rows in KnownRows through SelectScope and then focuses the heading. The two
 * Harmony prefixes use KnownRows to keep native Focus off these rows and to let HandleConfirmation
 * take the confirm key first.
 */
using HarmonyLib;
using Il2CppNVLMaker;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BunnyEShopAccess;

internal static partial class EndingSummaryNavigationHandler
{
	/// <summary>
	/// Sprite indices that must be shown and navigable on the normal ending; SelectScope also adds
	/// them as rows in this order.
	/// </summary>
	private static readonly int[] CoreRows={3001,3023,3012,3013,3014,3015,3016,3017,3018,3019,3020,3021,3032};
	/// <summary>
	/// The subset required on the free ending; its award rows come from container 3100 instead.
	/// </summary>
	private static readonly int[] FreeCoreRows={3001,3023,3032};
	/// <summary>
	/// Added as rows only when their text reads non-empty.
	/// </summary>
	private static readonly int[] OptionalRows={3044,3045};
	/// <summary>
	/// Root of the page last entered, compared by native pointer in Update so focus is placed once
	/// per page and not on every call.
	/// </summary>
	private static SerializableControl? _page;
	/// <summary>
	/// Keyed by native pointer; entries whose Unity object has been destroyed are pruned at the
	/// start of Update.
	/// </summary>
	private static readonly Dictionary<nint,SerializableControl> KnownRows=new();
	/// <summary>
	/// Grade artwork files already warned about, so each unknown file is logged only once.
	/// </summary>
	private static readonly HashSet<string> UnknownRanks=new(StringComparer.Ordinal);

	internal static void Reset(){_page=null;KnownRows.Clear();UnknownRanks.Clear();}

	/// <summary>
	/// The implicit bool rejects destroyed Unity objects; Alpha must be at least 1, so a control
	/// fading in at 0.5 does not count yet.
	/// </summary>
	private static bool Shown(SerializableControl? control,SerializableControl root)
	{
		return control!=null&&control&&control.Visible&&control.gameObject.activeInHierarchy&&control.Alpha>=1&&
			TitlePageNavigationHandler.BelongsTo(control,root);
	}

	private static bool TryGetPage(InputManager input,out SerializableControl? root)
	{
		root=null;
		// Any open modal, or an exit popup blocking gameplay, hides the page.
		if(!input.EnableNavigation||input._navs==null||input._modals==null||input._modals.Count!=0||
			NativeExitPopupHandler.BlocksGameplay(input))return false;
		Controller c=input._controller;
		string? file=c._executor?._contexts?.Top()?.GetFile();
		// The current wait must be a WaitClickRequest with onclick set; any other file or wait
		// type rejects the page.
		if((file!="macro_shoptitle"&&file!="macro_free_ending")||c._waiter?._waiting?.TryCast<WaitClickRequest>()?.onclick!=true)return false;
		SerializableControl? candidate=c.GetSprite(3000);
		SpriteControl? frame=c.GetSprite(3001)?.TryCast<SpriteControl>();
		if(candidate==null||!candidate||!candidate.Visible||!candidate.gameObject.activeInHierarchy||
			!input.IsValidNav(candidate)||frame?._file!="ending_frame"||!Shown(frame,candidate))return false;
		// The file test above guarantees one of the two names, so false here means
		// macro_shoptitle.
		bool free=file=="macro_free_ending";
		foreach(int index in(free?FreeCoreRows:CoreRows))
			if(!Shown(c.GetSprite(index),candidate)||!input.IsValidNav(c.GetSprite(index)))return false;
		if(free)
		{
			// Every award needs both texts and sprite 3033 must read non-empty, so labels are
			// never built from half-drawn text.
			if(!ReadFreeRows(input,candidate,null)||Read(c,3033,candidate).Length==0)return false;
		}
		else for(int i=3012;i<=3021;i++)
			if(Read(c,i,candidate).Length==0||Read(c,i+22,candidate).Length==0)return false;
		root=candidate;
		return true;
	}

	internal static bool IsRow(SerializableControl? row)=>row!=null&&KnownRows.ContainsKey(GameAccess.PointerOf(row));

	/// <summary>
	/// Award rows of the free ending are the navigable controls directly under container 3100, in
	/// index order, each read from name 10001 and value 10002. False when the container or any
	/// award text is missing; rows, when given, receive the awards.
	/// </summary>
	private static bool ReadFreeRows(InputManager input,SerializableControl root,List<SerializableControl>? rows)
	{
		SerializableControl? container=input._controller.GetSprite(3100);
		if(!Shown(container,root))return false;
		List<SerializableControl> awards=new();
		foreach(SerializableControl control in input._navs)
			if(control!=null&&GameAccess.PointerOf(control.ParentControl)==GameAccess.PointerOf(container)&&
				Shown(control,root)&&input.IsValidNav(control))awards.Add(control);
		// Sorting by Index makes the order independent of the order of _navs.
		awards.Sort((left,right)=>left.Index.CompareTo(right.Index));
		foreach(SerializableControl award in awards)
			if(ReadText(award.GetDetachedByIndex(10001)?.TryCast<TextSpriteExControl>(),root).Length==0||
				ReadText(award.GetDetachedByIndex(10002)?.TryCast<TextSpriteExControl>(),root).Length==0)return false;
		// Rows are appended only after every award passed; on false the list is left unchanged.
		rows?.AddRange(awards);
		return true;
	}

	private static string Read(Controller c,int index,SerializableControl root)
		=>ReadText(c.GetSprite(index)?.TryCast<TextSpriteExControl>(),root);

	private static string ReadText(TextSpriteExControl? body,SerializableControl root)
	{
		// Hidden text yields an empty string, which callers treat as not yet readable.
		if(!Shown(body,root))return string.Empty;
		return SystemTipSubtitleHandler.Read(body!);
	}

	internal static void Update(InputManager input)
	{
		List<nint> stale=new();
		// Keys are collected first because removing from a Dictionary while enumerating it throws.
		foreach(KeyValuePair<nint,SerializableControl> row in KnownRows)if(!row.Value)stale.Add(row.Key);
		foreach(nint pointer in stale)KnownRows.Remove(pointer);
		if(_page!=null&&!_page)_page=null;
		// When the page is missing or is the root already entered, nothing happens, so the user's
		// focus is left alone.
		if(!TryGetPage(input,out SerializableControl? root)||GameAccess.PointerOf(root)==GameAccess.PointerOf(_page))return;
		_page=root;
		List<SerializableControl> rows=new();
		// Called for its effect of registering rows in KnownRows; the list itself is not used
		// afterwards.
		SelectScope(input,rows);
		bool entered=input.EnterNav(input._controller.GetSprite(3001));
		DebugLogger.Log(LogCategory.Handler,"EndingSummary","Initial heading;root="+root!.UID+";entered="+entered);
		if(!entered)
		{
			DebugLogger.Warning("Native ending-summary heading could not receive focus.");
			ScreenReader.Say(Loc.Get("ending_summary_focus_failed"),interrupt:true);
		}
	}

	internal static void SelectScope(InputManager input,List<SerializableControl> rows)
	{
		if(!TryGetPage(input,out SerializableControl? root))return;
		rows.Clear();
		// TryGetPage just matched this file name, so the chain is non-null here.
		bool free=input._controller._executor._contexts.Top().GetFile()=="macro_free_ending";
		if(free)
		{
			rows.Add(input._controller.GetSprite(3001));
			rows.Add(input._controller.GetSprite(3023));
			ReadFreeRows(input,root!,rows);
			rows.Add(input._controller.GetSprite(3032));
		}
		else
		{
			foreach(int index in CoreRows)rows.Add(input._controller.GetSprite(index));
			// Rows with empty optional text are skipped rather than read as blank.
			foreach(int index in OptionalRows)if(Read(input._controller,index,root!).Length>0)rows.Add(input._controller.GetSprite(index));
		}
		// The root 3000 comes last in both layouts.
		rows.Add(root!);
		// KnownRows is not cleared here, so rows from earlier pages stay until their objects are
		// destroyed.
		foreach(SerializableControl row in rows)KnownRows[GameAccess.PointerOf(row)]=row;
	}

	internal static bool TryGetLabel(SerializableControl row,out string label)
	{
		label=string.Empty;
		if(!IsRow(row)||!TryGetPage(row._controller.GetInput(),out SerializableControl? root))return false;
		Controller controller=row._controller;
		// Heading, continue, rank, awards and the 3012 to 3021 pairs get dedicated labels; any
		// other row, such as 3044, is read as dialog text.
		if(row.Index==3001)label=Loc.Get("ending_summary_heading");
		else if(row.Index==3000)label=Loc.Get("ending_summary_continue");
		else if(row.Index==3023)
		{
			string file=row.TryCast<SpriteControl>()?._file??string.Empty;
			if(EndingSummaryFormatter.TryReadRank(file,out string? rank))label=Loc.Get("ending_summary_rank",rank!);
			else
			{
				if(UnknownRanks.Add(file))DebugLogger.Warning("Unknown native ending grade artwork: "+file+".");
				label=Loc.Get("ending_summary_rank_unreadable");
			}
		}
		else if(row.ParentControl?.Index==3100)
		{
			string name=ReadText(row.GetDetachedByIndex(10001)?.TryCast<TextSpriteExControl>(),root!);
			string value=ReadText(row.GetDetachedByIndex(10002)?.TryCast<TextSpriteExControl>(),root!);
			label=EndingSummaryFormatter.TryReadAwardCount(value,out string count)?
				Loc.Get("ending_summary_award",name,count):Loc.Get("ending_summary_value",name,value);
		}
		else if(row.Index>=3012&&row.Index<=3021)
			label=Loc.Get("ending_summary_value",Read(controller,row.Index,root!),Read(controller,row.Index+22,root!));
		else if(row.Index==3032)
		{
			string detail=Read(controller,3033,root!);
			// Without text in 3033, row 3032 is read alone as dialog text; otherwise as a name and
			// value pair.
			label=detail.Length==0?Loc.Get("dialog_text",Read(controller,3032,root!)):Loc.Get("ending_summary_value",Read(controller,3032,root!),detail);
		}
		else label=Loc.Get("dialog_text",Read(controller,row.Index,root!));
		return true;
	}

	internal static bool HandleConfirmation(InputManager input)
	{
		// True means the key was consumed, which makes the UpdateNavigation patch skip native
		// navigation for this call.
		if(!TryGetPage(input,out _)||!IsRow(input._focus)||!input.ConfirmKeyPressed())return false;
		if(input._focus.Index!=3000)
		{
			// Only row 3000 acts; confirming any other row is swallowed as read-only.
			ReadOnlyConfirmationHandler.Consume(input,"EndingSummary");
			return true;
		}
		// The key is still consumed but nothing is clicked while the window lacks focus or a
		// modifier is held.
		if(!Application.isFocused||MenuBoundaryNavigationHandler.HasModifier())return true;
		// The wait object is captured so that, after OnClick, an unchanged wait shows the click
		// did not advance the script.
		WaitRequest? wait=input._controller._waiter._waiting;
		input.CancelNav();
		input._controller.OnClick();
		if(GameAccess.PointerOf(wait)==GameAccess.PointerOf(input._controller._waiter._waiting))
		{
			DebugLogger.Warning("Native ending-summary click did not release its wait.");
			ScreenReader.Say(Loc.Get("ending_summary_continue_failed"),interrupt:true);
		}
		else DebugLogger.Log(LogCategory.Handler,"EndingSummary","Continued through the native ending click.");
		return true;
	}

	internal static void Destroying(SerializableControl row)
	{
		if(!IsRow(row)||row._controller==null)return;
		InputManager input=row._controller.GetInput();
		if(GameAccess.PointerOf(input._focus)==GameAccess.PointerOf(row))input.CancelNav();
	}
}

[HarmonyPatch(typeof(InputManager),nameof(InputManager.Focus))]
internal static class EndingSummaryFocusPatch
{
	[HarmonyPrefix]
	private static bool Prefix(SerializableControl sc)=>!EndingSummaryNavigationHandler.IsRow(sc);
}

[HarmonyPatch(typeof(InputManager),nameof(InputManager.UpdateNavigation))]
internal static class EndingSummaryConfirmPatch
{
	[HarmonyPrefix]
	private static bool Prefix(InputManager __instance)=>!EndingSummaryNavigationHandler.HandleConfirmation(__instance);
}
