/*
 * Takes a SHA-256 snapshot of one save slot's data file and optional image under a root folder,
 * and deletes both only while they still match that snapshot. Capture resolves the root to a full
 * path, refuses any path whose own entry or any ancestor directory is a reparse point, and returns
 * null when the data file is absent. Delete takes a fresh capture and compares it with the
 * expected record by value, checks each file can be opened for writing, compares again, then
 * removes the image before the data file. Callers capture first, keep the snapshot, and later pass
 * it to Delete.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Il2Cpp;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppNVLMaker;
using UnityEngine;
using UnityEngine.UI;
using static Il2CppNVLMaker.InputManager;

namespace BunnyEShopAccess;

internal static class SaveSlotFileStore
{
    /// <summary>
    /// Record equality compares all four fields by value, which is what lets Delete detect a
    /// changed or replaced file; a null ImageHash means no image existed at capture time.
    /// </summary>
    internal sealed record Snapshot(string Root, int Slot, string DataHash, string? ImageHash);

    internal static Snapshot? Capture(string root, int slot)
    {
        // Slots 0 through 65 inclusive are accepted; for example slot 3 maps to "3.nvlsav" and
        // "nvlmaker_save3.jpg".
        if (slot is < 0 or > 65) throw new ArgumentOutOfRangeException(nameof(slot));
        // Trimming the trailing separator makes a root with or without a final slash produce the
        // same Root, so snapshots taken through either form compare equal.
        var fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        RejectLink(fullRoot);
        var path = DataPath(fullRoot, slot);
        // A missing data file yields null even when an image exists, and the image is then never
        // examined.
        if (!File.Exists(path)) return null;
        RejectLink(path);
        var imagePath = ImagePath(fullRoot, slot);
        string? imageHash = null;
        if (File.Exists(imagePath)) { RejectLink(imagePath); imageHash = Hash(imagePath); }
        return new(fullRoot, slot, Hash(path), imageHash);
    }

    internal static void Delete(Snapshot expected)
    {
        // A null capture, meaning the data file is gone, is unequal to expected, so a vanished
        // save also throws here.
        if (Capture(expected.Root, expected.Slot) != expected)
            throw new IOException("The selected save changed after confirmation opened; nothing deleted.");
        var data = DataPath(expected.Root, expected.Slot);
        var image = ImagePath(expected.Root, expected.Slot);

        // Preflight every operation that can be decided ahead of deletion.
        EnsureDeletable(data);
        // The image is checked only if it existed at capture; an image that appeared later changes
        // ImageHash and fails the equality checks instead.
        if (expected.ImageHash != null) EnsureDeletable(image);

        // Revalidate immediately before removing the first file.
        if (Capture(expected.Root, expected.Slot) != expected)
            throw new IOException("The selected save changed before deletion; nothing deleted.");
        // The image goes first, so if its deletion throws, the data file is left in place.
        if (expected.ImageHash != null) File.Delete(image);
        File.Delete(data);
    }

    private static void EnsureDeletable(string path)
    {
        // Clearing ReadOnly is not attempted; such a file stops the whole deletion before anything
        // is removed.
        if ((File.GetAttributes(path) & FileAttributes.ReadOnly) != 0)
            throw new IOException("The selected save file is read-only: " + path);
        // An exclusive read-write open that is disposed at once throws if another handle holds the
        // file or write access is denied.
        using var _ = File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
    }

    private static string DataPath(string root, int slot) => Path.Combine(root, slot + ".nvlsav");
    private static string ImagePath(string root, int slot) => Path.Combine(root, "nvlmaker_save" + slot + ".jpg");
    /// <summary>
    /// Convert.ToHexString gives uppercase hex, and snapshots compare these strings exactly.
    /// </summary>
    private static string Hash(string path)
    {
        using var stream = File.OpenRead(path);
        using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(stream));
    }
    private static void RejectLink(string path)
    {
        // Walks from the path up to the volume root, where GetDirectoryName returns null;
        // GetAttributes throws for a missing component, so a nonexistent root makes Capture throw
        // rather than return null.
        for (string? current = Path.GetFullPath(path); current != null; current = Path.GetDirectoryName(current))
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Refusing a linked save path: " + current);
    }
}
