/*
 * Keeps input focus on the native product detail body while it is shown and turns it into a
 * two-row review of title and content. Open saves the originating row, the name and body controls
 * and the page, then enters focus on the body. Update runs each frame: it drops everything when
 * the page hides, reports and resets when the texts vanish, re-enters focus if it drifted, and
 * maps arrow, Home and End keys through ProductDetailsMessagePolicy. TryGetLabel reads the row
 * being reviewed, and FocusRevision increases on open and on each navigation key. HandleInput
 * swallows input while the message is current and closes on cancel or Enter, returning focus to
 * the saved row; the Focus patch keeps the native routine off the body.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace BunnyEShopAccess;

/// <summary>
/// Hold focus on the native product detail text while it is shown. Up, Down,
/// Home and End move between its title and content; Enter or cancel returns
/// focus to the original product.
/// </summary>
internal static class ProductDetailsMessageHandler
{
    private const int PagePanel = 7000;

    /// <summary>
    /// All of these are set together by Open and cleared together by Reset; a null _body means no
    /// message is held.
    /// </summary>
    private static Il2CppNVLMaker.SerializableControl? _page;
    private static Il2CppNVLMaker.SpriteControl? _returnRow;
    private static Il2CppNVLMaker.TextSpriteControl? _name;
    private static Il2CppNVLMaker.TextSpriteControl? _body;
    private static bool _active;
    /// <summary>
    /// True until the first label or key press, so the first reading gives the full details and
    /// later ones give the reviewed row only.
    /// </summary>
    private static bool _firstAnnouncement;
    /// <summary>
    /// Review row index: ProductDetailsMessagePolicy.Title (0) or Content (1).
    /// </summary>
    private static int _reviewRow;

    /// <summary>
    /// Increased on Open and on every handled navigation key, so consumers can tell that the spoken
    /// target changed even though the body control itself did not.
    /// </summary>
    internal static long FocusRevision { get; private set; }

    private static bool Shown(Il2CppNVLMaker.SerializableControl? control)
    {
        // Unity's truth check rejects destroyed objects; zero alpha counts as hidden.
        return control is not null && control && control.Visible && control.Alpha > 0
            && control.gameObject.activeInHierarchy;
    }

    internal static bool IsBody(Il2CppNVLMaker.SerializableControl? control)
        => _body is not null && GameAccess.PointerOf(control) == GameAccess.PointerOf(_body);

    internal static bool IsCurrent(Il2CppNVLMaker.InputManager input)
    {
        // Requires the message to be active, all three controls shown, the product page current
        // with the same page sprite, and the body both inside that page and valid for navigation.
        return _active && Shown(_page) && Shown(_body) && Shown(_name)
            && ProductListingHandler.IsPage(input)
            && GameAccess.PointerOf(input._controller.GetSprite(PagePanel)) == GameAccess.PointerOf(_page)
            && TitlePageNavigationHandler.BelongsTo(_body!, _page!)
            && input.IsValidNav(_body!);
    }

    internal static void Open(Il2CppNVLMaker.InputManager input, Il2CppNVLMaker.SpriteControl row,
                              Il2CppNVLMaker.TextSpriteControl name, Il2CppNVLMaker.TextSpriteControl body)
    {
        // A catalog row or a control that navigation rejects cannot open the message; the failure
        // is announced and no state changes.
        if (!ProductListingHandler.IsPage(input) || ProductNavigationHandler.IsCatalogRow(row)
            || !input.IsValidNav(row) || !input.IsValidNav(body))
        {
            ReportFailure("The native product detail text cannot receive message focus.");
            return;
        }
        _page = input._controller.GetSprite(PagePanel);
        _returnRow = row;
        _name = name;
        _body = body;
        _active = true;
        _firstAnnouncement = true;
        _reviewRow = 0;
        // If focus cannot be entered, the just-set state is dropped again through Reset.
        FocusRevision++;
        if (!FocusBody(input))
            Reset();
    }

    internal static void Update(Il2CppNVLMaker.InputManager input)
    {
        if (_body is null) return;
        // The page closing is a normal end and resets silently.
        if (!Shown(_page))
        {
            Reset();
            return;
        }
        if (!Shown(_body) || !Shown(_name))
        {
            ReportFailure("The native product detail text disappeared while its page remained visible.");
            Reset();
            return;
        }
        // While another context is current, state is kept but nothing is driven.
        if (!IsCurrent(input)) return;
        // Focus that drifted off the body is pulled back; if that fails, the message is abandoned.
        if (!IsBody(input._focus) && !FocusBody(input))
        {
            Reset();
            return;
        }
        if (!UnityEngine.Application.isFocused || MenuBoundaryNavigationHandler.HasModifier()) return;

        bool up = UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.UpArrow);
        bool down = UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.DownArrow);
        bool home = UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.Home);
        bool end = UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.End);
        if (!up && !down && !home && !end) return;
        // Example: Down on row 0 gives row 1; pressing Home and End together leaves the row
        // unchanged.
        _reviewRow = ProductDetailsMessagePolicy.Navigate(_reviewRow, up, down, home, end);
        _firstAnnouncement = false;
        FocusRevision++;
    }

    private static bool FocusBody(Il2CppNVLMaker.InputManager input)
    {
        bool entered = input.EnterNav(_body!);
        DebugLogger.Log(LogCategory.Handler, "ProductDetailsMessage", $"focus={_body!.Index};entered={entered}");
        if (!entered) ReportFailure("The native product detail message could not receive focus.");
        return entered;
    }

    internal static void Close(Il2CppNVLMaker.InputManager input)
    {
        // The row is copied first because Reset below clears _returnRow.
        var row = _returnRow;
        if (!IsCurrent(input) || row is null || !Shown(row) || !input.IsValidNav(row)
            || !TitlePageNavigationHandler.BelongsTo(row, _page!))
        {
            ReportFailure("The original product is no longer available for message dismissal.");
            Reset();
            return;
        }
        // Deactivated before EnterNav so IsCurrent fails and the Focus routine and other handlers
        // treat the body as released.
        _active = false;
        bool restored = input.EnterNav(row);
        // Reset runs whether or not focus returned; a failed restore is only reported.
        Reset();
        DebugLogger.Log(LogCategory.Handler, "ProductDetailsMessage",
            $"closed;restore={restored};row={row.Index}");
        if (!restored) ReportFailure("The original product could not regain focus after its message closed.");
    }

    internal static void SelectScope(Il2CppNVLMaker.InputManager input,
                                     List<Il2CppNVLMaker.SerializableControl> controls)
    {
        // While the message is current, navigation's candidate list is narrowed to the body alone.
        if (!IsCurrent(input)) return;
        controls.Clear();
        controls.Add(_body!);
    }

    internal static bool TryGetLabel(Il2CppNVLMaker.SerializableControl? control, out string label)
    {
        label = string.Empty;
        // Only the held body, on a controller whose input still has this message current, gets a
        // label.
        if (!IsBody(control) || control!._controller == null || !IsCurrent(control._controller.GetInput()))
            return false;
        label = ProductDetailsMessagePolicy.Describe(_reviewRow, _firstAnnouncement, ReadContent());
        // Reading a label also consumes the first-announcement state, so the full text is given
        // once.
        _firstAnnouncement = false;
        return true;
    }

    private static string ReadContent()
        => ProductSupplementHandler.DecorateDetails(_body!,
            Loc.Get("product_details_content", TextSanitizer.Clean(_name!._text),
                TextSanitizer.Clean(_body!._text)));

    /// <summary>
    /// Logs the reason and speaks one generic failure message.
    /// </summary>
    private static void ReportFailure(string reason)
    {
        DebugLogger.Warning(reason);
        ScreenReader.Say(Loc.Get("product_details_message_failed"), interrupt: true);
    }

    internal static void Reset()
    {
        _active = false;
        _page = null;
        _returnRow = null;
        _name = null;
        _body = null;
        _firstAnnouncement = false;
        _reviewRow = 0;
    }

    internal static bool HandleInput(Il2CppNVLMaker.InputManager input)
    {
        if (!IsCurrent(input)) return false;
        // The native cancel key, or Return or keypad Enter while the window is focused and no
        // modifier is held, closes the message.
        if (input.CancelKeyPressed() || (UnityEngine.Application.isFocused
                && !MenuBoundaryNavigationHandler.HasModifier()
                && (UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.Return)
                    || UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.KeypadEnter))))
            Close(input);
        // Returns true even without a key, so the native handlers never act on input while the
        // message is current.
        return true;
    }
}

/// <summary>
/// Skip the native focus routine for the detail body; the handler focuses it
/// itself.
/// </summary>
[HarmonyPatch(typeof(Il2CppNVLMaker.InputManager), nameof(Il2CppNVLMaker.InputManager.Focus))]
internal static class ProductDetailsMessageFocusPatch
{
    [HarmonyPrefix]
    private static bool Prefix(Il2CppNVLMaker.SerializableControl sc)
    {
        // Returning false skips the native Focus only for the held body; every other control keeps
        // native behaviour.
        return !ProductDetailsMessageHandler.IsBody(sc);
    }
}
