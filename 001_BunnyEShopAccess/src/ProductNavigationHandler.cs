/*
 * Makes the shop, promotion and quest screens navigable and spoken, by checking which controls are
 * shown through fixed sprite indices and hooking InputManager with Harmony prefixes.
 * ProductNavigationHandler rebuilds a static list of product rows at most every 100 ms. AppendRows
 * adds that list to the navigation controls. The confirm prefix calls Select, which clicks a row
 * and marks it pending, and AnnounceSelection later speaks it or opens its details once the
 * executor is stable. The formatters split tab-separated row text into columns and turn them into
 * localized labels. Each Reset method clears the static state that its handler keeps between
 * calls.
 */
using Il2CppNVLMaker;
using Il2CppInterop.Runtime;
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace BunnyEShopAccess;

internal sealed class ProductNavigationHandler {
  /// <summary>
  /// Product rows found by the last Refresh, sorted by Index. The list is static so that AppendRows
  /// can read it without a handler instance.
  /// </summary>
  private static readonly List<SpriteControl> Rows = new();
  /// <summary>
  /// Earliest UTC time of the next Refresh. It starts at DateTime.MinValue, so the first Update
  /// refreshes at once.
  /// </summary>
  private DateTime _nextPoll;
  /// <summary>
  /// Row clicked by Select with announce set, waiting to be spoken. It stays set across calls until
  /// AnnounceSelection speaks it or the row leaves the product page.
  /// </summary>
  private static SpriteControl _pendingSelection;
  /// <summary>
  /// Description sprite 7604 as it was before the click. AnnounceSelection waits until 7604 is a
  /// different native object, which means the description was rebuilt.
  /// </summary>
  private static SerializableControl _previousDescription;

  /// <summary>
  /// Throttles Refresh to once per 100 ms. For example, calls at 0, 40 and 120 ms refresh at 0 and
  /// at 120.
  /// </summary>
  internal void Update(GameAccess access, InputManager input) {
    if(DateTime.UtcNow < _nextPoll)
      return;
    _nextPoll = DateTime.UtcNow.AddMilliseconds(100);
    Refresh(access, input);
  }

  internal static void Refresh(GameAccess access, InputManager input) {
    // The list is cleared first, so when the page check below fails it stays empty and AppendRows
    // adds nothing.
    Rows.Clear();
    // The product page counts as open only while button 7009 has the click "item_return" and is
    // visible and active.
    var returnSprite =
      input._controller.GetSprite(7009)?.TryCast<ButtonControl>();
    if(returnSprite is null ||
        returnSprite.OnClick?.AsString() != "item_return" ||
        !returnSprite.Visible ||
        !returnSprite.gameObject.activeInHierarchy)
      return;
    // The return button gets navigation back if it was disabled, so it stays reachable next to the
    // rows.
    if(returnSprite.IsNavDisabled) returnSprite.IsNavDisabled = false;
    foreach(var row in access.FindAll<SpriteControl>()) {
      if(!IsProductRow(row) || !row.Visible || row.Disabled ||
          !row.gameObject.activeInHierarchy)
        continue;
      Rows.Add(row);
    }
    // Rows are ordered by ascending Index, which is the order they are appended to navigation.
    Rows.Sort((left, right) => left.Index.CompareTo(right.Index));
  }

  /// <summary>
  /// A control is a product row when its click is "itembtn_N" with N a non-negative integer, or
  /// when it is a catalog row. Page 7000 and the "item_return" button must also exist, and the row
  /// must belong to that page. For example, "itembtn_12" gives Substring(8) = "12" and passes,
  /// while "itembtn_x" fails.
  /// </summary>
  internal static bool IsProductRow(SerializableControl control) {
    // Besides the null test, the control's own bool conversion must hold and it must have a
    // controller.
    if(control == null || !control || control._controller == null)
      return false;
    var sprite = control?.TryCast<SpriteControl>();
    var onClick = sprite?.OnClick?.AsString();
    if(sprite == null || onClick == null)
      return false;
    if(!(onClick.StartsWith("itembtn_", StringComparison.Ordinal) &&
          int.TryParse(onClick.Substring(8), out var itemIndex) &&
          itemIndex >= 0) &&
        !IsCatalogRow(sprite))
      return false;
    // Page 7000 only has to exist here; its visibility is not tested.
    var page = sprite._controller.GetSprite(7000);
    var returnSprite =
      sprite._controller.GetSprite(7009)?.TryCast<ButtonControl>();
    return page != null &&
      returnSprite?.OnClick?.AsString() == "item_return" &&
      TitlePageNavigationHandler.BelongsTo(sprite, page);
  }

  /// <summary>
  /// A catalog row has the click "item_readonly_btn_N", whose prefix is 18 characters, with N
  /// non-negative. Panel 7500 must use the sheet "item_readonly_frame" and contain the row. For
  /// example, "item_readonly_btn_3" gives N = 3.
  /// </summary>
  internal static bool IsCatalogRow(SerializableControl control) {
    if(!control || control._controller == null)
      return false;
    var onClick = control.TryCast<SpriteControl>()?.OnClick?.AsString();
    if(onClick == null ||
        !onClick.StartsWith("item_readonly_btn_", StringComparison.Ordinal) ||
        !int.TryParse(onClick.Substring(18), out var itemIndex) ||
        itemIndex < 0)
      return false;
    var panel =
      control._controller.GetSprite(7500)?.TryCast<SpriteControl>();
    return panel?._file == "item_readonly_frame" &&
      TitlePageNavigationHandler.BelongsTo(control, panel);
  }

  /// <summary>
  /// Clicks the row, and with announce set queues it for AnnounceSelection. With announce false,
  /// both the pending row and the stored description end up null.
  /// </summary>
  internal static void Select(SpriteControl row, bool announce = true) {
    // The description is taken before SendClick so the later pointer comparison can tell when the
    // click rebuilt it. Catalog rows store null because they are read at once.
    _previousDescription =
      announce && !IsCatalogRow(row) ? row._controller.GetSprite(7604) : null;
    row.SendClick();
    _pendingSelection = announce ? row : null;
  }

  /// <summary>
  /// Adds the rows of the last Refresh that the native list lacks, after the native controls and
  /// in Index order.
  /// </summary>
  internal static void AppendRows(
      InputManager input, List<SerializableControl> controls) {
    // Each stored row is checked again because the list can be up to 100 ms old. Rows are matched
    // by native pointer, so a row already in the list is never added twice.
    foreach(var row in Rows)
      if(IsProductRow(row) && !controls.Exists(control =>
          GameAccess.PointerOf(control) == GameAccess.PointerOf(row)))
        controls.Add(row);
  }

  /// <summary>
  /// Speaks the selected product's details once the executor is stable. A product row waits until
  /// name 7603 and a rebuilt description 7604 show, then opens the details message. A catalog row
  /// is read at once from its name, its category icon and the description shown, if any.
  /// </summary>
  internal static void AnnounceSelection(InputManager input) {
    var row = _pendingSelection;
    // Every early return below leaves the pending row set, so a later call tries again.
    if(row == null) return;
    // A row that left the product page ends the selection without speech.
    if(!IsProductRow(row)) {
      _pendingSelection = null;
      _previousDescription = null;
      return;
    }
    // Nothing is read while the executor is busy, because the name and description may still
    // change.
    if(!input._controller._executor.IsStable()) return;
    var name = input._controller.GetSprite(7603)?.TryCast<TextSpriteControl>();
    var description =
      input._controller.GetSprite(7604)?.TryCast<TextSpriteControl>();
    var shown = description != null && description.Visible &&
      description.gameObject.activeInHierarchy;
    if(IsCatalogRow(row)) {
      // A catalog row is spoken in one pass. An empty or hidden description is replaced by the
      // text "catalog_no_description".
      _pendingSelection = null;
      var text = shown ? TextSanitizer.Clean(description._text) : string.Empty;
      ScreenReader.Say(Loc.Get("catalog_details",
        ReferenceSlotNavigationHandler.ReadCurrentName(row),
        ProductCategoryHandler.Read(row),
        text.Length > 0 ? text : Loc.Get("catalog_no_description")), true);
      return;
    }
    // Waits while the description is hidden, the name sprite is missing, or 7604 is still the
    // object seen before the click.
    if(!shown || name == null || GameAccess.PointerOf(description) ==
        GameAccess.PointerOf(_previousDescription))
      return;
    _pendingSelection = null;
    _previousDescription = null;
    ProductDetailsMessageHandler.Open(input, row, name, description);
  }
}

/// <summary>
/// For product rows, native focus is replaced by SendEnter or SendLeave and the original Focus is
/// skipped. All other controls go through the original.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(InputManager), "Focus")]
internal static class ProductSpriteFocusPatch {
  [HarmonyLib.HarmonyPrefix]
  private static bool Prefix(SerializableControl sc, bool focus) {
    if(!ProductNavigationHandler.IsProductRow(sc))
      return true;
    var current = sc.TryCast<SpriteControl>();
    if(focus) current.SendEnter();
    else current.SendLeave();
    return false;
  }
}

/// <summary>
/// Offers the input to the overlay handlers in priority order, and the first that takes it skips
/// native navigation. Only then are product rows handled: cancel goes to the native code, space
/// goes to the listing handler, and confirm selects the row.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(InputManager), "UpdateNavigation")]
internal static class ProductSpriteConfirmPatch {
  [HarmonyLib.HarmonyPrefix]
  private static bool Prefix(InputManager __instance) {
    if(PaneEscapeNavigationHandler.Handle(__instance)) return false;
    if(ProductDetailsMessageHandler.HandleInput(__instance)) return false;
    if(ProductInformationConfirmPatch.Handle(__instance)) return false;
    if(ProductFilterPaneHandler.HandleInput(__instance)) return false;
    if(ProductFilterCheckboxHandler.HandleInput(__instance)) return false;
    if(MarketFilterHandler.HandleConfirm(__instance)) return false;
    if(!__instance.EnableNavigation ||
        !ProductNavigationHandler.IsProductRow(__instance._focus) ||
        __instance.CancelKeyPressed())
      return true;
    if(ProductListingHandler.HandleSpace(__instance)) return false;
    // Any input other than confirm on a product row goes to the native update.
    if(!__instance.ConfirmKeyPressed()) return true;
    if(__instance.IsValidNav(__instance._focus))
      ProductNavigationHandler.Select(
        __instance._focus.TryCast<SpriteControl>());
    // Native navigation is skipped after confirm even when the focus is not a valid navigation
    // target and nothing is selected.
    return false;
  }
}

internal static class ProductRestockFormatter {
  /// <summary>
  /// The still frame of "item_onsaleday" is read as a six-bit day mask, where bit day-1 means that
  /// day. For example, frame 5 (binary 101) gives days 1 and 3, and frame 0 gives
  /// "product_restock_none". An icon that is playing, or a frame outside 0 to 63, is not read.
  /// </summary>
  internal static bool TryFormat(
      string asset, int frame, bool playing, out string label) {
    label = string.Empty;
    if(asset != "item_onsaleday" || playing || frame < 0 || frame > 63)
      return false;
    var days = new List<string>();
    for(var day = 1; day <= 6; day++)
      if((frame & (1 << (day - 1))) != 0)
        days.Add(Loc.Get("product_restock_day_" + day));
    label = Loc.Get("product_restock_days",
        days.Count == 0
            ? Loc.Get("product_restock_none")
            : string.Join("、", days));
    return true;
  }
}

internal static class ProductRowFormatter {
  /// <summary>
  /// Needs the "&lt;tab=" marker and at least seven columns with a non-empty first column. Column 2
  /// "无货" means out of stock. Otherwise column 2 must be plain digits, since NumberStyles.None
  /// allows no sign, space or separator, and 0 means out of stock. For example, "12" is in stock,
  /// and "1,200" returns false.
  /// </summary>
  internal static bool TryReadOutOfStock(string raw, out bool outOfStock) {
    outOfStock = false;
    if(raw == null || !raw.Contains("<tab="))
      return false;
    var columns = ReadColumns(raw);
    if(columns.Count < 7 || columns[0].Length == 0)
      return false;
    var availability = TextSanitizer.Clean(columns[2]);
    if(availability == "无货") {
      outOfStock = true;
      return true;
    }
    if(!long.TryParse(availability,
        NumberStyles.None,
        CultureInfo.InvariantCulture,
        out var stock))
      return false;
    outOfStock = stock == 0;
    return true;
  }

  /// <summary>
  /// Uses the same column checks as TryReadOutOfStock. The label takes the name from column 0, then
  /// status, category and column 3, the price from column 4, then columns 2 and 6. Column 5 is not
  /// used.
  /// </summary>
  internal static bool TryFormat(
      string raw, string status, out string label, string category = null) {
    label = string.Empty;
    if(raw == null || !raw.Contains("<tab="))
      return false;
    var columns = ReadColumns(raw);
    if(columns.Count < 7 || columns[0].Length == 0)
      return false;
    status = TextSanitizer.Clean(status);
    // The two listing states are localized; any other status is spoken as it stands.
    status = status == "上架" ? Loc.Get("product_listed") :
      status == "下架" ? Loc.Get("product_unlisted") :
      status;
    var categoryText = string.IsNullOrEmpty(category) ? string.Empty :
      Loc.Get("product_row_category", category);
    label = Loc.Get("product_row",
      columns[0],
      status,
      categoryText,
      columns[3],
      PurchasePriceFormatter.Format(columns[4]),
      columns[2],
      columns[6]);
    // The trend in column 1 and an arrival in the optional column 7 are added only when they are
    // non-empty.
    if(columns[1].Length > 0) label += FormatTrend(columns[1]);
    if(columns.Count > 7 && columns[7].Length > 0)
      label += Loc.Get("product_arrival", columns[7]);
    return true;
  }

  /// <summary>
  /// One to three arrows map to small, normal or large moves. The full-width dashes mean
  /// unavailable, and any other value is spoken through the generic trend text.
  /// </summary>
  internal static string FormatTrend(string value) {
    return value switch {
      "↑" => Loc.Get("product_trend_up_small"),
      "↑↑" => Loc.Get("product_trend_up"),
      "↑↑↑" => Loc.Get("product_trend_up_large"),
      "↓" => Loc.Get("product_trend_down_small"),
      "↓↓" => Loc.Get("product_trend_down"),
      "↓↓↓" => Loc.Get("product_trend_down_large"),
      "－－－" => Loc.Get("product_trend_unavailable"),
      _ => Loc.Get("product_trend", value)
    };
  }

  /// <summary>
  /// Splits on tab characters and drops every &lt;...&gt; tag; "&lt;tab=...&gt;" tags are dropped
  /// too and do not split. Text inside &lt;rtl&gt;...&lt;/rtl&gt; is reversed. For example,
  /// "A\t&lt;rtl&gt;cba&lt;/rtl&gt;\tx" gives ["A", "abc", "x"]. Each column is trimmed.
  /// </summary>
  internal static List<string> ReadColumns(string raw) {
    var columns = new List<string>();
    var field = new StringBuilder();
    var run = new StringBuilder();
    var rtl = false;
    // Moves the pending run into the current field, reversed while inside an rtl span, so reversal
    // never crosses a tag or a tab.
    void Flush() {
      var text = run.ToString();
      if(rtl) for(var i = text.Length - 1; i >= 0; i--) field.Append(text[i]);
      else field.Append(text);
      run.Clear();
    }
    for(var read = 0; read < raw.Length; read++) {
      if(raw[read] == '<') {
        var end = raw.IndexOf('>', read + 1);
        // A '<' with no closing '>' ends the scan, and the text read before it is still kept by
        // the final Flush.
        if(end < 0) break;
        var tag = raw.Substring(read + 1, end - read - 1);
        if(tag == "rtl" || tag == "/rtl") {
          Flush();
          rtl = tag == "rtl";
        }
        read = end;
      } else if(raw[read] == '\t') {
        Flush();
        columns.Add(field.ToString().Trim());
        field.Clear();
      } else run.Append(raw[read]);
    }
    Flush();
    columns.Add(field.ToString().Trim());
    return columns;
  }
}

internal static class ProductSupplementHandler {
  /// <summary>
  /// Native pointers of restock icons already warned about. HashSet.Add returns false for a known
  /// pointer, so each icon is logged once until Reset.
  /// </summary>
  private static readonly HashSet<nint> UnreadableIcons = new();
  private static bool Shown(SerializableControl control) =>
    control != null && control && control.Visible && control.Alpha > 0 &&
    control.gameObject.activeInHierarchy;

  /// <summary>
  /// Appends the restock days shown by the row's restock icon.
  /// </summary>
  internal static string DecorateRow(SerializableControl row, string label) =>
    label + ReadRestock(row);

  /// <summary>
  /// Appends the category and restock days shown by the icons of the details panel, the body's
  /// parent.
  /// </summary>
  internal static string DecorateDetails(TextSpriteControl body, string label) {
    // The category is read from the body's parent, the same control that is searched for the
    // restock icon.
    var category = ProductCategoryHandler.Read(body.ParentControl);
    if(!string.IsNullOrEmpty(category))
      label += Loc.Get("product_row_category", category);
    return label + ReadRestock(body.ParentControl);
  }

  /// <summary>
  /// No shown restock icon adds nothing. A shown icon that cannot be read adds the unreadable
  /// text, and is logged once per icon.
  /// </summary>
  private static string ReadRestock(SerializableControl control) {
    var icon = FindIcon(control, "item_onsaleday");
    if(icon == null) return string.Empty;
    if(ProductRestockFormatter.TryFormat(
        icon._file, icon._frame, icon._playing, out var restock))
      return restock;
    if(UnreadableIcons.Add(GameAccess.PointerOf(icon)))
      DebugLogger.Warning("Product restock icon has no readable still frame; frame=" +
        icon._frame + ";playing=" + icon._playing);
    return Loc.Get("product_restock_unreadable");
  }

  /// <summary>
  /// The first shown sprite of this sheet inside the control, in child order. Product rows inside
  /// it are not searched, so a panel never reads a row's icon.
  /// </summary>
  internal static SpriteControl FindIcon(SerializableControl control, string file) {
    if(control == null) return null;
    for(var position = 0; control.GetDetached(position) is { } child; position++) {
      var sprite = child.TryCast<SpriteControl>();
      if(sprite?._file == file && Shown(sprite)) return sprite;
      if(ProductNavigationHandler.IsProductRow(child)) continue;
      var nested = FindIcon(child, file);
      if(nested != null) return nested;
    }
    return null;
  }

  internal static void Reset() {
    UnreadableIcons.Clear();
  }
}

internal static partial class PromotionSelectionNavigationHandler {
  /// <summary>
  /// Rows kept for IsProduct, which matches them by native pointer. Reset clears this state
  /// together with the page, heading and refresh time.
  /// </summary>
  private static readonly List<ButtonControl> Rows = new();
  private static readonly HashSet<nint> UnreadableRows = new();
  private static SerializableControl _page;
  private static SpriteControl _heading;
  private static nint _activePage;
  private static DateTime _nextRefresh;
  /// <summary>
  /// Gives a navigation-disabled button its navigation back and logs its index and whether the
  /// input has it registered.
  /// </summary>
  private static void Restore(
      ButtonControl button, InputManager input) {
    if(!button.IsNavDisabled) return;
    button.IsNavDisabled = false;
    DebugLogger.Log(LogCategory.Handler, "PromotionSelection",
      "restore=" + button.Index +
      ";registered=" + input.IsRegistered(button));
  }
  private static bool Shown(SerializableControl control) =>
    control != null && control && control.Visible && control.Alpha > 0 &&
    control.gameObject.activeInHierarchy;
  /// <summary>
  /// Checks the promotion sale-item page. The top modal must be page 7000. Heading 7001, with sheet
  /// "edu_result_frame", must carry the "select_sale_item_stitle" child. Back button 7009 must have
  /// the click "selitem_return", and list 7102 must be shown. Each of these must be shown and
  /// inside the page, and the heading and back button must also be valid navigation targets. On
  /// failure, every out value is null.
  /// </summary>
  private static bool TryGetPage(InputManager input,
      out SerializableControl page, out ButtonControl back,
      out SerializableControl list, out SpriteControl heading) {
    page = null; back = null; list = null; heading = null;
    if(!input.EnableNavigation || input._controller == null ||
        input._navs == null || input._modals == null ||
        input._modals.Count == 0) return false;
    var controller = input._controller;
    var candidate = controller.GetSprite(7000);
    var promotionHeading =
      controller.GetSprite(7001)?.TryCast<SpriteControl>();
    var soldItemName = promotionHeading?.GetDetachedByIndex(20001)?.TryCast<SpriteControl>();
    var candidateBack =
      controller.GetSprite(7009)?.TryCast<ButtonControl>();
    var candidateList = controller.GetSprite(7102);
    if(!(Shown(candidate) && input._modals[input._modals.Count - 1] == candidate.UID &&
        promotionHeading is { _file: "edu_result_frame" } && Shown(promotionHeading) &&
        TitlePageNavigationHandler.BelongsTo(promotionHeading, candidate) &&
        input.IsValidNav(promotionHeading) &&
        soldItemName is { _file: "select_sale_item_stitle" } &&
        Shown(soldItemName) &&
        candidateBack is { OnClick: { } backClick } && backClick.AsString() == "selitem_return" &&
        Shown(candidateBack) && !candidateBack.Disabled &&
        input.IsValidNav(candidateBack) &&
        TitlePageNavigationHandler.BelongsTo(candidateBack, candidate) &&
        Shown(candidateList) &&
        TitlePageNavigationHandler.BelongsTo(candidateList, candidate)))
      return false;
    page = candidate;
    back = candidateBack;
    list = candidateList;
    heading = promotionHeading;
    return true;
  }
  /// <summary>
  /// Returns button 7007 only when its click is "item_btn1", its child 10001 uses
  /// "edu_btn_result_ok_a", and it is shown, enabled, navigable and inside the page; otherwise it
  /// returns null.
  /// </summary>
  private static ButtonControl GetConfirmation(
      InputManager input, SerializableControl page) {
    var candidate =
      input._controller.GetSprite(7007)?.TryCast<ButtonControl>();
    var confirmationBody =
      candidate?.GetDetachedByIndex(10001)?.TryCast<SpriteControl>();
    if(!Shown(candidate) ||
        candidate.Disabled ||
        !input.IsValidNav(candidate) ||
        !(candidate.OnClick?.AsString() == "item_btn1" &&
          confirmationBody is { _file: "edu_btn_result_ok_a" } &&
          TitlePageNavigationHandler.BelongsTo(candidate, page)))
      return null;
    return candidate;
  }
  internal static bool IsProduct(SerializableControl control)
    => Rows.Exists(row => GameAccess.PointerOf(row) == GameAccess.PointerOf(control));
  /// <summary>
  /// The heading can be reviewed only while it has focus and the page found now is the same native
  /// object as the stored _page.
  /// </summary>
  internal static bool CanReviewHeading(InputManager input) {
    return IsHeading(input._focus) &&
      TryGetPage(input, out var page, out _, out _, out _) &&
      GameAccess.PointerOf(page) == GameAccess.PointerOf(_page);
  }
  internal static void Reset() {
    Rows.Clear();
    UnreadableRows.Clear();
    _page = null;
    _heading = null;
    _activePage = IntPtr.Zero;
    // MinValue makes any time check against _nextRefresh pass at once.
    _nextRefresh = DateTime.MinValue;
  }
}

/// <summary>
/// For "joykeydown" and "joykeyrepeat" events that carry a "key", the promotion handler can claim
/// the direction. When it does, the original SendEvent is skipped and reports false.
/// </summary>
[HarmonyLib.HarmonyPatch(
    typeof(Controller), nameof(Controller.SendEvent), typeof(string),
    typeof(ScriptDictionary))]
internal static class PromotionDirectionEventPatch {
  [HarmonyLib.HarmonyPrefix]
  private static bool Prefix(Controller __instance, string name,
      ScriptDictionary param, ref bool __result) {
    var isDirectionEvent = name == "joykeydown" || name == "joykeyrepeat";
    if(!isDirectionEvent || param == null || !param.ContainsKey("key"))
      return true;
    var input = __instance.GetInput();
    if(input == null ||
        !PromotionSelectionNavigationHandler.OwnsDirection(
          input, name, param["key"].AsString())) return true;
    __result = false;
    return false;
  }
}

/// <summary>
/// The promotion heading never receives native focus, because the prefix skips Focus for it.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(InputManager), "Focus")]
internal static class PromotionHeadingFocusPatch {
  [HarmonyLib.HarmonyPrefix]
  private static bool Prefix(SerializableControl sc
      ) => !PromotionSelectionNavigationHandler.IsHeading(sc);
}

/// <summary>
/// Confirm on a reviewable heading is consumed, so the native update does not act on it; cancel and
/// other keys go through.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(InputManager), "UpdateNavigation")]
internal static class PromotionHeadingConfirmPatch {
  [HarmonyLib.HarmonyPrefix]
  private static bool Prefix(InputManager __instance) {
    if(!PromotionSelectionNavigationHandler.CanReviewHeading(__instance) ||
        __instance.CancelKeyPressed() || !__instance.ConfirmKeyPressed())
      return true;
    return ReadOnlyConfirmationHandler.Consume(
      __instance, "PromotionHeading");
  }
}

internal static class PurchasePriceFormatter {
  /// <summary>
  /// A price made only of '-' characters is spoken as no price. For example, "---" gives
  /// "purchase_price_none", while "-5" and "" are returned unchanged.
  /// </summary>
  internal static string Format(string displayed) {
    if(displayed.Length == 0) return displayed;
    foreach(var character in displayed)
      if(character != '-') return displayed;
    return Loc.Get("purchase_price_none");
  }
}

internal static class QuestDetailsFormatter {
  /// <summary>
  /// Details are accepted only when the title equals the name, or starts with the name followed by
  /// a full-width or ASCII open parenthesis. For example, name "A" and title "A（2/3）" pass. A
  /// non-empty marker is added to the title.
  /// </summary>
  internal static bool TryFormat(string name, string marker,
      string title, string body, out string label) {
    label = string.Empty;
    name = TextSanitizer.Clean(name);
    title = TextSanitizer.Clean(title);
    body = TextSanitizer.Clean(body);
    if(name.Length == 0 || body.Length == 0 ||
        (title != name && !title.StartsWith(name + "（", StringComparison.Ordinal) &&
        !title.StartsWith(name + "(", StringComparison.Ordinal)))
      return false;
    marker = TextSanitizer.Clean(marker);
    if(marker.Length > 0) title = Loc.Get("quest_marked_heading",
      marker, title);
    label = Loc.Get("quest_details", title, body);
    return true;
  }
}

internal static partial class QuestNavigationHandler {
  /// <summary>
  /// Returns the quest root, the parent of background 7001 with Index 7000, only while that
  /// background uses "quest_frame" and is visible. Close button 7009 must also have the click
  /// "task_return" and sit inside the root. Otherwise it returns null.
  /// </summary>
  internal static SerializableControl GetRoot(InputManager input) {
    var background = input._controller.GetSprite(7001)?.TryCast<SpriteControl>();
    var root = background?.ParentControl;
    var close = input._controller.GetSprite(7009)?.TryCast<ButtonControl>();
    return background?._file == "quest_frame" &&
        root?.Index == 7000 &&
        close?.OnClick?.AsString() == "task_return" &&
        TitlePageNavigationHandler.BelongsTo(close, root) &&
        background.Visible && background.gameObject.activeInHierarchy
      ? root : null;
  }
  /// <summary>
  /// Task rows are recognised by their enter handler, not their click: "taskbtn_N" with N
  /// non-negative. The row must also sit inside the quest root of its own controller's input.
  /// </summary>
  internal static bool IsTaskRow(SerializableControl control) {
    if(control == null || !control || control._controller == null)
      return false;
    var row = control?.TryCast<ButtonControl>();
    var onEnter = row?.OnEnter?.AsString();
    if(row == null || onEnter == null ||
        !onEnter.StartsWith("taskbtn_", StringComparison.Ordinal) ||
        !int.TryParse(onEnter.Substring(8), out var taskIndex) ||
        taskIndex < 0) return false;
    var root = GetRoot(row._controller.GetInput());
    return root != null && TitlePageNavigationHandler.BelongsTo(row, root);
  }
  /// <summary>
  /// Native pointer and UID of the task row being focused. Both are compared, so a reused object
  /// with a new UID counts as a new row.
  /// </summary>
  private static nint _selected;
  private static int _selectedUid;
  /// <summary>
  /// Pointers of title 7201 and body 7202 as they were when focus began.
  /// </summary>
  private static nint _previousTitle;
  private static nint _previousBody;
  /// <summary>
  /// Runs only while the quest root is the top modal. Buttons 7301 to 7303 are moved to the front
  /// in that order and 7009 to the end. Any earlier entry of each button is removed first, so none
  /// appears twice. A button outside the root or not navigable is left where it was.
  /// </summary>
  internal static void AppendControls(
      InputManager input, List<SerializableControl> controls) {
    var root = GetRoot(input);
    if(root == null || input._modals == null ||
        input._modals.Count == 0 ||
        input._modals[input._modals.Count - 1] != root.UID) return;
    var prepend = new List<SerializableControl>();
    foreach(var index in new[] { 7301, 7302, 7303, 7009 }) {
      var button = input._controller.GetSprite(index)?.TryCast<ButtonControl>();
      if(button == null || !TitlePageNavigationHandler.BelongsTo(button, root) ||
          !input.IsValidNav(button)) continue;
      controls.RemoveAll(c => GameAccess.PointerOf(c) ==
        GameAccess.PointerOf(button));
      if(index == 7009) controls.Add(button);
      else prepend.Add(button);
    }
    controls.InsertRange(0, prepend);
  }
  internal static void BeginFocus(SerializableControl control) {
    if(!IsTaskRow(control)) return;
    // Focusing the same row again while its details are readable keeps the recorded state.
    if(_selected == GameAccess.PointerOf(control) &&
        _selectedUid == control.UID &&
        TryGetDetails(control, out _)) return;
    _selected = GameAccess.PointerOf(control);
    _selectedUid = control.UID;
    _previousTitle = GameAccess.PointerOf(control._controller.GetSprite(7201));
    _previousBody = GameAccess.PointerOf(control._controller.GetSprite(7202));
  }
  internal static bool IsPending(SerializableControl control) =>
    IsTaskRow(control) && !TryGetDetails(control, out _);
  /// <summary>
  /// Returns the first shown name among three groups, where group 10001+i holds name 10004+i. For
  /// example, i = 1 checks group 10002 and name 10005. It returns null if none is shown.
  /// </summary>
  internal static string ReadVisibleName(SerializableControl control) {
    for(var index = 0; index < 3; index++) {
      var group = control.GetDetachedByIndex(10001 + index);
      if(group == null || !group.Visible ||
          !group.gameObject.activeInHierarchy) continue;
      var name = group.GetDetachedByIndex(10004 + index)
        ?.TryCast<TextSpriteControl>();
      if(name != null && name.Visible && name.Alpha > 0 &&
          name.gameObject.activeInHierarchy) return name._text;
    }
    return null;
  }
  /// <summary>
  /// Returns the text sprite only when it is visible, has positive alpha, is active and lies inside
  /// the root; otherwise null.
  /// </summary>
  private static TextSpriteControl ReadField(
      SerializableControl root, int index) {
    var text = root._controller
      .GetSprite(index)?.TryCast<TextSpriteControl>();
    return text == null || !text.Visible || text.Alpha <= 0 ||
        !text.gameObject.activeInHierarchy ||
        !TitlePageNavigationHandler.BelongsTo(text, root)
      ? null : text;
  }
  internal static void Reset() {
    _selected = IntPtr.Zero;
    _selectedUid = 0;
    _previousTitle = _previousBody = IntPtr.Zero;
  }
}

/// <summary>
/// The prefix returns void, so the original Focus always runs; focus gain only records the task row
/// first.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(InputManager), "Focus")]
internal static class QuestFocusPatch {
  [HarmonyLib.HarmonyPrefix]
  private static void Prefix(SerializableControl sc, bool focus) {
    if(focus) QuestNavigationHandler.BeginFocus(sc);
  }
}

/// <summary>
/// Confirm on a task row is consumed and the native confirm skipped; cancel and other keys pass
/// through.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(InputManager), "UpdateNavigation")]
internal static class QuestConfirmPatch {
  [HarmonyLib.HarmonyPrefix]
  private static bool Prefix(InputManager __instance) {
    if(!__instance.EnableNavigation ||
        !QuestNavigationHandler.IsTaskRow(__instance._focus) ||
        __instance.CancelKeyPressed() || !__instance.ConfirmKeyPressed())
      return true;
    return ReadOnlyConfirmationHandler.Consume(__instance, "Quest");
  }
}

internal static class ReadOnlyConfirmationHandler {
  /// <summary>
  /// Logs the kind and the current navigation and returns false, which makes a calling Harmony
  /// prefix skip the original method.
  /// </summary>
  internal static bool Consume(InputManager input, string kind) {
    DebugLogger.Log(LogCategory.Handler, "ReadOnlyConfirm",
        "kind=" + kind + ";navigation=" + input.GetNav());
    return false;
  }
}

internal static class ReferenceSlotNavigationHandler {
  /// <summary>
  /// A task row gives its visible name. A catalog row gives the first column of child 10002, but
  /// only when that text is shown and carries the "&lt;tab=" marker. Anything else gives null.
  /// </summary>
  internal static string ReadCurrentName(SerializableControl control) {
    if(QuestNavigationHandler.IsTaskRow(control))
      return QuestNavigationHandler.ReadVisibleName(control);
    if(!ProductNavigationHandler.IsCatalogRow(control)) return null;
    var name = control.GetDetachedByIndex(10002)
      ?.TryCast<TextSpriteControl>();
    if(name == null || !name.Visible || name.Alpha <= 0 ||
        !name.gameObject.activeInHierarchy ||
        name._text == null || !name._text.Contains("<tab="))
      return null;
    return ProductRowFormatter.ReadColumns(name._text)[0];
  }
}
