/*
 * Finds the game's InputManager through the first LoadingManager among loaded objects and caches
 * that manager until it is destroyed. Failed lookups are logged once, until a lookup succeeds or
 * Reset clears the flag. The static helpers compare objects by native pointer and build readable
 * hierarchy paths.
 */
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppNVLMaker;
using UnityEngine;

namespace BunnyEShopAccess;

public sealed partial class GameAccess
{
    /// <summary>
    /// Rescanned only when IsAlive reports it missing or destroyed, because FindObjectsOfTypeAll
    /// walks every loaded object.
    /// </summary>
    private LoadingManager? _loadingManager;
    /// <summary>
    /// Set after the first logged failure and cleared by any successful pass, so a run of failures
    /// logs once.
    /// </summary>
    private bool _lookupErrorLogged;

    public bool TryGetInputManager(out InputManager? inputManager)
    {
        inputManager = null;
        try
        {
            if (!IsAlive(_loadingManager))
                _loadingManager = FindFirst<LoadingManager>();
            Controller? controller = _loadingManager?._controller;
            inputManager = controller?._inputMgr;
            _lookupErrorLogged = false;
            return inputManager is not null;
        }
        catch (Exception ex)
        {
            if (!_lookupErrorLogged)
            {
                DebugLogger.Error("访问 LoadingManager 或 InputManager 失败", ex);
                _lookupErrorLogged = true;
            }
            // Dropping the cache makes the next call scan again.
            _loadingManager = null;
            return false;
        }
    }

    /// <summary>
    /// Resources.FindObjectsOfTypeAll also returns inactive objects; items that do not cast to T
    /// are skipped, and results are produced lazily.
    /// </summary>
    public IEnumerable<T> FindAll<T>() where T : UnityEngine.Object
    {
        Il2CppSystem.Type type = Il2CppType.Of<T>();
        Il2CppArrayBase<UnityEngine.Object> objects = Resources.FindObjectsOfTypeAll(type);
        foreach (UnityEngine.Object item in objects)
        {
            T? typed = item.TryCast<T>();
            if (typed is not null)
                yield return typed;
        }
    }

    public void Reset()
    {
        _loadingManager = null;
        _lookupErrorLogged = false;
    }

    /// <summary>
    /// Null and collected wrappers both give zero, so callers comparing pointers treat two absent
    /// objects as equal.
    /// </summary>
    public static nint PointerOf(Il2CppObjectBase? item) =>
        item is null || item.WasCollected ? IntPtr.Zero : item.Pointer;

    /// <summary>
    /// Walks parents up to 128 levels and reverses, giving a root-first path joined by "/"; a null
    /// name becomes an empty segment.
    /// </summary>
    public static string ObjectPath(GameObject gameObject)
    {
        List<string> names = [];
        Transform? transform = gameObject.transform;
        int safety = 0;
        while (transform is not null && safety++ < 128)
        {
            names.Add(transform.name ?? string.Empty);
            transform = transform.parent;
        }
        names.Reverse();
        return string.Join("/", names);
    }

    /// <summary>
    /// A destroyed Unity object keeps its managed wrapper, so the wrapper is tested as well as the
    /// Unity object itself.
    /// </summary>
    private static bool IsAlive(LoadingManager? manager) =>
        manager is not null && !manager.WasCollected && manager;

    /// <summary>
    /// Stops at the first match of the lazy scan; null when nothing matches.
    /// </summary>
    private T? FindFirst<T>() where T : UnityEngine.Object
    {
        foreach (T item in FindAll<T>())
            return item;
        return null;
    }
}
