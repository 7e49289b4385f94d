/*
 * Opens the native sales-details script from the free daily report and restores the report
 * afterwards. Append registers sprite 3201 as the anchor row. When the anchor is focused, Open
 * checks that layer 7000 is free and the sales list exists. It then saves the system events and
 * three local events, validates a call to *start in report_detail, and sends it. Update follows
 * that call through _pending: it waits for layer 7000 to appear, then for it to go away while the
 * report is current. It then writes the saved events back and re-enters the anchor. ClearPending
 * resets the shared state on finish or failure.
 */
using HarmonyLib;
using Il2CppNVLMaker;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BunnyEShopAccess;

internal static class FreeDailyDetailsHandler
{
	/// <summary>
	/// Saved copies of closepanel, btn_hover and mousewheel; null records an event that was absent.
	/// </summary>
	private static readonly Dictionary<string,ScriptDictionary?> LocalEvents=new();
	private static SerializableControl? _anchor;
	/// <summary>
	/// The report root when Open ran; if it is destroyed, Update abandons the return.
	/// </summary>
	private static SerializableControl? _report;
	/// <summary>
	/// Layer 7000 once it has been seen alive; null until then.
	/// </summary>
	private static SerializableControl? _details;
	private static ScriptDictionary? _systemEvents;
	/// <summary>
	/// Set only after all checks pass, and it blocks a second Open until Update or a failure clears
	/// it.
	/// </summary>
	private static bool _pending;

	internal static bool IsAnchor(SerializableControl? row)
		=>row!=null&&_anchor!=null&&GameAccess.PointerOf(row)==GameAccess.PointerOf(_anchor);

	internal static void Append(InputManager input,List<SerializableControl> rows)
	{
		SerializableControl? anchor=input._controller.GetSprite(3201);
		// Without a valid anchor nothing is appended and _anchor keeps its previous value.
		if(anchor==null||!input.IsValidNav(anchor))return;
		_anchor=anchor; rows.Add(anchor);
	}

	internal static void Open(InputManager input)
	{
		if(_pending||!IsAnchor(input._focus))return;
		Controller controller=input._controller;
		try
		{
			// Every check throws so the single catch below clears state and announces the failure.
			if(controller.GetSprite(7000) is {} occupied&&occupied)throw new InvalidOperationException("The native sales-details layer is already occupied.");
			ScriptDictionary variables=controller._executor._contexts.@global.variables;
			// The settled list must exist as an array in tf.SalesReportDetailToday before the
			// details script is called.
			ScriptDictionary? tf=variables.ContainsKey("tf")?variables["tf"]?.TryCast<ScriptDictionary>():null;
			if(tf==null||!tf.ContainsKey("SalesReportDetailToday")||
				tf["SalesReportDetailToday"]?.TryCast<ScriptArray>()==null)
				throw new InvalidOperationException("The settled native sales list is unavailable.");
			_systemEvents=controller.EvalScript("saveSystemEvent()",null)?.TryCast<ScriptDictionary>();
			if(_systemEvents==null)throw new InvalidOperationException("Native menu events could not be captured.");
			LocalEvents.Clear();
			foreach(string name in new[]{"closepanel","btn_hover","mousewheel"})
			{
				IScriptValue? value=controller.GetEvent(name);
				ScriptDictionary? dictionary=value?.TryCast<ScriptDictionary>();
				// A present event that is not a dictionary aborts; a missing or null event is
				// stored as null, and a dictionary as a clone.
				if(value!=null&&!value.TestNull()&&dictionary==null)
					throw new InvalidOperationException("Unexpected native event descriptor: "+name);
				LocalEvents.Add(name,dictionary!=null?dictionary.Clone().TryCast<ScriptDictionary>():null);
			}
			// The call descriptor is, in order, label *start, file report_detail, type call, an
			// empty string, an empty dictionary, true and an empty string.
			ScriptArray call=new();
			foreach(string value in new[]{"*start","report_detail","call",""})
				call.Add(ScriptData.Create(value).Cast<IScriptValue>());
			call.Add(new ScriptDictionary().Cast<IScriptValue>());
			call.Add(ScriptData.True.Cast<IScriptValue>());
			call.Add(ScriptData.Create("").Cast<IScriptValue>());
			// Parsing the same arguments into an Event confirms file, label, type and enable
			// before anything is sent.
			var verified=new Il2CppNVLMaker.Event("",EventExtensions.CreateEventArgs(call));
			if(verified.file!="report_detail"||verified.label!="*start"||verified.type!="call"||!verified.enable)
				throw new InvalidOperationException("Native sales-details call validation failed.");
			// State is set before SendEvent so Update starts following at once; a rejection throws
			// and the catch clears it again.
			_report=controller.GetSprite(3000);_details=null;_pending=true;
			if(!controller.SendEvent(call.Cast<IScriptValue>(),new ScriptDictionary()))
				throw new InvalidOperationException("Native sales-details call was rejected.");
			DebugLogger.Log(LogCategory.Handler,"FreeDailyDetails",
				"Opened native report_detail from free daily report.");
		}
		catch(Exception ex)
		{
			ClearPending();DebugLogger.Error("Opening native free daily sales details failed.",ex);
			ScreenReader.Say(Loc.Get("free_daily_details_failed"),interrupt:true);
		}
	}

	/// <summary>
	/// Follows the sales-details layer 7000 that Open started. Once the layer is gone and the report
	/// is current again, the captured events are put back and focus returns to the anchor.
	/// </summary>
	internal static void Update(InputManager input)
	{
		if(!_pending)return;
		// Without the report there is nothing to return to.
		if(_report==null||!_report){ClearPending();return;}
		SerializableControl? layer=input._controller.GetSprite(7000);
		// A destroyed Unity object compares equal to null, so only a layer never seen is awaited here.
		if(_details is null)
		{
			// Until the layer is seen alive, each call only waits for it.
			if(layer!=null&&layer)_details=layer;
			return;
		}
		// Waits while the same live layer remains or the report is not yet current.
		if((_details&&GameAccess.PointerOf(layer)==GameAccess.PointerOf(_details))||
			!FreeDailyReportNavigationHandler.IsCurrent(input))return;
		Controller controller=input._controller;
		bool restored=true;
		foreach(KeyValuePair<string,ScriptDictionary?> saved in LocalEvents)
			restored&=Restore(controller,saved.Key,saved.Value);
		// Non-null here because Open sets _pending only after capturing the system events.
		foreach(var saved in _systemEvents!)
			restored&=Restore(controller,saved.Key,saved.Value?.TryCast<ScriptDictionary>());
		bool entered=_anchor!=null&&input.EnterNav(_anchor);
		DebugLogger.Log(LogCategory.Handler,"FreeDailyDetails",
			$"Closed native report_detail;restored={restored};entered={entered}");
		ClearPending();
		// Success is silent; a partial restore is both logged and spoken.
		if(restored&&entered)return;
		DebugLogger.Warning("The free daily report could not be fully restored after its sales details.");
		ScreenReader.Say(Loc.Get("free_daily_details_failed"),interrupt:true);
	}

	/// <summary>
	/// Writes a captured descriptor back into the live event. An event that was absent is disabled
	/// if it has appeared since; one that has disappeared cannot be restored.
	/// </summary>
	private static bool Restore(Controller controller,string name,ScriptDictionary? saved)
	{
		ScriptDictionary? current=controller.GetEvent(name)?.TryCast<ScriptDictionary>();
		// Absent now is fine only if it was absent before; a saved event that vanished cannot be
		// written back.
		if(current==null)return saved==null;
		if(saved==null){current["enable"]=ScriptData.False.Cast<IScriptValue>();return true;}
		if(GameAccess.PointerOf(current)==GameAccess.PointerOf(saved))return true;
		// Saved keys overwrite the live ones; keys added since are kept.
		foreach(var entry in saved)current[entry.Key]=entry.Value;
		return true;
	}

	internal static void Destroying(SerializableControl row)
	{
		// Drops focus if it was on the anchor, then forgets the anchor so IsAnchor no longer
		// matches it.
		if(!IsAnchor(row))return;
		InputManager? input=row._controller?.GetInput();
		if(input!=null&&IsAnchor(input._focus))input.CancelNav();
		_anchor=null;
	}

	private static void ClearPending(){_pending=false;_details=null;_report=null;_systemEvents=null;LocalEvents.Clear();}
	internal static void Reset(){ClearPending();_anchor=null;}
}
