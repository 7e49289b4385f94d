using Il2CppNVLMaker;

namespace BunnyEShopAccess;

internal static partial class QuestNavigationHandler {
  /// <summary>
  /// Details count only when title 7201 and body 7202 are shown under the quest root and both
  /// differ from the objects seen when focus arrived on the row, so the previous row's details are
  /// never read as this row's.
  /// </summary>
  internal static bool TryGetDetails(SerializableControl control, out string label) {
    label = string.Empty;
    if(!IsTaskRow(control))
      return false;
    var root = GetRoot(control._controller.GetInput());
    var title = ReadField(root, 7201);
    var body = ReadField(root, 7202);
    if(title == null || body == null ||
        GameAccess.PointerOf(title) == _previousTitle ||
        GameAccess.PointerOf(body) == _previousBody)
      return false;
    return QuestDetailsFormatter.TryFormat(ReadVisibleName(control), null,
      title._text, body._text, out label);
  }
}
