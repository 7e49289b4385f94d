using Il2CppNVLMaker;
using System;
using System.Collections.Generic;

namespace BunnyEShopAccess;

internal static partial class PromotionSelectionNavigationHandler {
  /// <summary>
  /// Polls the page at most once every 100 ms. The product buttons in list 7102 are rebuilt on
  /// each poll, and the heading receives focus once per page object.
  /// </summary>
  internal static void Update(GameAccess access, InputManager input) {
    if(DateTime.UtcNow < _nextRefresh)
      return;
    _nextRefresh = DateTime.UtcNow.AddMilliseconds(100);
    Rows.Clear();
    if(!TryGetPage(input, out var page, out _, out var list, out var heading)) {
      // _activePage is kept, so the same page shown again after a cover is not re-entered.
      _page = null;
      _heading = null;
      return;
    }
    _page = page;
    _heading = heading;
    foreach(var button in access.FindAll<ButtonControl>()) {
      if(!Shown(button) || !TitlePageNavigationHandler.BelongsTo(button, list))
        continue;
      Restore(button, input);
      if(input.IsValidNav(button)) Rows.Add(button);
    }
    // Sorting by Index gives an order independent of the order FindAll returns.
    Rows.Sort((left, right) => left.Index.CompareTo(right.Index));
    if(_activePage == GameAccess.PointerOf(page))
      return;
    _activePage = GameAccess.PointerOf(page);
    var entered = input.EnterNav(heading);
    DebugLogger.Log(LogCategory.Handler, "PromotionSelection",
      "enter=" + entered + ";navigation=" + input.GetNav());
    if(!entered) ScreenReader.Say(Loc.Get("promotion_selection_focus_failed"));
  }

  /// <summary>
  /// Order: heading, products, the confirmation while the game offers it, then Back. Without the
  /// current page the list is left untouched.
  /// </summary>
  internal static void SelectScope(InputManager input,
      List<SerializableControl> controls) {
    if(!TryGetPage(input, out var page, out var back, out _, out var heading) ||
        GameAccess.PointerOf(page) != GameAccess.PointerOf(_page))
      return;
    controls.Clear();
    controls.Add(heading);
    foreach(var row in Rows)
      if(Shown(row) && input.IsValidNav(row)) controls.Add(row);
    var confirmation = GetConfirmation(input, page);
    if(confirmation != null) controls.Add(confirmation);
    controls.Add(back);
  }

  /// <summary>
  /// A product reads its name and stock from item group 10001 (name 10002, stock 10003); a
  /// button value of 2 marks the selected product. An unreadable product warns once until it
  /// reads again.
  /// </summary>
  internal static bool TryGetLabel(SerializableControl control, out string label) {
    label = string.Empty;
    var input = control._controller?.GetInput();
    if(input == null ||
        !TryGetPage(input, out var page, out _, out _, out _) ||
        GameAccess.PointerOf(page) != GameAccess.PointerOf(_page))
      return false;
    if(IsHeading(control)) {
      label = Loc.Get("promotion_selection_heading");
      return true;
    }
    if(GameAccess.PointerOf(GetConfirmation(input, page)) == GameAccess.PointerOf(control)) {
      label = Loc.Get("promotion_selection_confirm");
      return true;
    }
    if(!IsProduct(control))
      return false;
    var item = control.GetDetachedByIndex(10001);
    var name = item?.GetDetachedByIndex(10002)?.TryCast<TextSpriteControl>();
    var stock = item?.GetDetachedByIndex(10003)?.TryCast<TextSpriteControl>();
    var itemName = Shown(name) ? TextSanitizer.Clean(name._text) : string.Empty;
    var itemStock = Shown(stock) ? TextSanitizer.Clean(stock._text) : string.Empty;
    var pointer = GameAccess.PointerOf(control);
    if(itemName.Length == 0 || itemStock.Length == 0) {
      if(UnreadableRows.Add(pointer))
        DebugLogger.Warning("Unreadable native promotion item: index=" + control.Index + ".");
      label = Loc.Get("promotion_selection_read_failed");
      return true;
    }
    UnreadableRows.Remove(pointer);
    label = Loc.Get(control.TryCast<ButtonControl>().Value == 2
        ? "promotion_selection_product_selected"
        : "promotion_selection_product",
      itemName, itemStock);
    return true;
  }

  /// <summary>
  /// Up and Down belong to the mod's list while the current page is shown, so the page's own
  /// direction events for them are swallowed.
  /// </summary>
  internal static bool OwnsDirection(InputManager input, string eventName, string key) =>
    (eventName == "joykeydown" || eventName == "joykeyrepeat") &&
    (key == "Up" || key == "Down") &&
    TryGetPage(input, out var page, out _, out _, out _) &&
    GameAccess.PointerOf(page) == GameAccess.PointerOf(_page);

  internal static bool IsHeading(SerializableControl control) =>
    control != null && _heading != null &&
    GameAccess.PointerOf(control) == GameAccess.PointerOf(_heading);
}
