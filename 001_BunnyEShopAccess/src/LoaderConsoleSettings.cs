/*
 * Forces the loader setting console.hide_console to true in UserData/Loader.cfg. Hide edits the
 * TOML text and returns the input unchanged when the value is already true. Persist reads the
 * file, calls Hide, and writes any change through a temporary file in the same directory. It
 * refuses links and aborts if the file changed in the meantime.
 */
using System;
using System.IO;
using Tomlet;
using Tomlet.Models;
namespace BunnyEShopAccess;

internal static class LoaderConsoleSettings
{
    internal static string Hide(string original)
    {
        TomlDocument document = new TomlParser().Parse(original);
        if (document.TryGetValue("console.hide_console", out TomlValue existing)
            && existing is TomlBoolean { Value: true })
        {
            // Returning the identical string lets Persist skip the write through its equality
            // check.
            return original;
        }

        TomlBoolean replacement = TomlBoolean.ValueOf(true);
        // Comments on an existing non-true value are copied over, so the rewrite keeps them.
        if (existing is not null)
        {
            replacement.Comments.PrecedingComment = existing.Comments.PrecedingComment;
            replacement.Comments.InlineComment = existing.Comments.InlineComment;
        }
        document.PutValue("console.hide_console", replacement, false);
        // This keeps console serialized as a full table rather than an inline one.
        document.GetSubTable("console").ForceNoInline = true;
        return document.SerializedValue;
    }

    internal static void Persist(string baseDirectory)
    {
        string userDirectory = Path.Combine(LogFileRetention.ValidateRoot(baseDirectory), "UserData");
        LogFileRetention.RejectLinks(userDirectory);
        string path = Path.Combine(userDirectory, "Loader.cfg");
        bool exists = File.Exists(path);
        if (exists)
        {
            LogFileRetention.RejectLinks(path);
        }
        // A missing file counts as empty text, so Hide produces a fresh document holding only the
        // console setting.
        string original = exists ? File.ReadAllText(path) : "";
        string updated = Hide(original);
        if (updated == original)
        {
            return;
        }
        // The random name combined with CreateNew never opens a file that already exists.
        string temporaryPath = Path.Combine(userDirectory,
            "BunnyEShopAccess-console-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (FileStream stream = new(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                byte[] bytes = new System.Text.UTF8Encoding(false).GetBytes(updated);
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
            // Links are checked again just before the swap, since the directory may have changed
            // during the write.
            LogFileRetention.RejectLinks(userDirectory);
            if (exists)
            {
                LogFileRetention.RejectLinks(path);
                // If Loader.cfg was edited after it was read, the write is abandoned so those
                // edits are not overwritten.
                if (File.ReadAllText(path) != original)
                {
                    throw new IOException("Loader configuration changed during console migration.");
                }
                File.Replace(temporaryPath, path, null);
            }
            else
            {
                File.Move(temporaryPath, path);
            }
        }
        finally
        {
            // On failure this removes the leftover temporary file; after a successful Replace or
            // Move it is already gone.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }
}
