/*
 * Copies a fixed set of named files from an older data directory into the current one, once: a
 * lock file is held for the whole run, and a marker written after the loop makes later calls
 * return early.
 */
using System;
using System.IO;

namespace TorlaRia.Shared.Persistence;

public static class ClientBrandMigration
{
    private const string Marker = ".dallevex-x-import-complete";
    private static readonly string[] Files = ["golgufus.json", "audio_settings.cfg"];
    public static void Import(string legacyDirectory, string destinationDirectory)
    {
        var legacy = Path.GetFullPath(legacyDirectory);
        var destination = Path.GetFullPath(destinationDirectory);
        // The comparison ignores case, so the same folder spelled in another case is rejected too.
        if (string.Equals(legacy, destination, StringComparison.OrdinalIgnoreCase)) throw new IOException("Legacy and current data directories must differ.");
        Directory.CreateDirectory(destination);
        // FileShare.None makes a concurrent import in another process fail until this stream is
        // disposed at method end.
        using var process = new FileStream(Path.Combine(destination, ".dallevex-x-import.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var marker = Path.Combine(destination, Marker);
        if (File.Exists(marker)) return;
        foreach (var file in Files)
        {
            var source = Path.Combine(legacy, file);
            var target = Path.Combine(destination, file);
            // An existing target is left as it is and never overwritten.
            if (File.Exists(target)) continue;
            FileStream input;
            try { input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read); }
            catch (FileNotFoundException) { continue; }
            catch (DirectoryNotFoundException) { continue; }
            using (input)
            {
                var temporary = target + ".brand-import.tmp";
                // Copying into a flushed temporary file and then moving it means a target only
                // ever appears complete.
                using (var output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None)) { input.CopyTo(output); output.Flush(true); }
                File.Move(temporary, target, false);
            }
        }
        using var complete = new FileStream(marker, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        complete.WriteByte(1); complete.Flush(true);
    }
}
