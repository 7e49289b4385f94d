/*
 * Pure rules for moving among and confirming the three exit-popup rows.
 */
using Il2CppNVLMaker;
using System;
using UnityEngine;

namespace BunnyEShopAccess;

internal static class ExitPopupNavigationPolicy
{
	internal enum Row{Question,Yes,No}
	internal enum Decision{None,Yes,No}
	internal static Row Move(Row current,int direction,bool home,bool end)
		=>home==end?(Row)Math.Clamp((int)current+direction,0,2):home?Row.Question:Row.No;
	/// <summary>
	/// The Question row decides nothing.
	/// </summary>
	internal static Decision Confirm(Row current)=>current==Row.Yes?Decision.Yes:current==Row.No?Decision.No:Decision.None;
}
