/*
 * Works out the folder that extracted files go to and rejects extractions that would write over
 * the source archive. ResolveAfterExtraction settles Smart mode from the staged files and then
 * hands off to Destination. ProtectArchive maps each staged file onto its final path.
 */
using System;
using System.IO;
using System.Linq;

namespace MidaVel;

public static class ExtractionLayout
{
    /// <summary>
    /// Here returns the archive's own folder, and every other mode adds a subfolder named after the
    /// archive. For example, C:\a\b.zip gives C:\a\b, or D:\out\b under SubfolderGlobal with root
    /// D:\out. A blank root falls back to the archive's folder.
    /// </summary>
    public static string Destination(string archive, ExtractionMode mode, string configuredRoot = "")
    {
        var fullArchive = Path.GetFullPath(archive);
        var containingDirectory = Path.GetDirectoryName(fullArchive)!;
        if (mode == ExtractionMode.Here) return containingDirectory;
        var parent = mode == ExtractionMode.SubfolderGlobal && !string.IsNullOrWhiteSpace(configuredRoot)
            ? configuredRoot
            : containingDirectory;
        return Path.Combine(parent, Path.GetFileNameWithoutExtension(fullArchive));
    }

    public static string ResolveAfterExtraction(string archive, ExtractionMode mode, string staging, string configuredRoot = "")
    {
        if (mode == ExtractionMode.Smart)
        {
            // Counts at most two top-level files or folders, skipping reparse points. Exactly one
            // entry is extracted in place, while none or several get a subfolder.
            var topLevel = Directory.EnumerateFileSystemEntries(staging, "*", new EnumerationOptions{AttributesToSkip=FileAttributes.ReparsePoint})
                .Take(2).Count();
            mode = topLevel == 1 ? ExtractionMode.Here : ExtractionMode.Subfolder;
        }
        return Destination(archive, mode, configuredRoot);
    }

    public static void ProtectArchive(string staging, string destination, string archive)
    {
        var fullArchive = Path.GetFullPath(archive);
        foreach (var file in Directory.EnumerateFiles(staging, "*", SearchOption.AllDirectories))
        {
            var target = Path.GetFullPath(Path.Combine(destination, Path.GetRelativePath(staging, file)));
            // Both sides are full paths compared case-insensitively, so a name that differs only
            // in case still counts as the archive.
            if (string.Equals(target, fullArchive, StringComparison.OrdinalIgnoreCase))
                throw new IOException("压缩包中的文件与源压缩包同名，无法覆盖源压缩包。");
        }
    }
}

public enum ExtractionMode { Here, Subfolder, SubfolderGlobal, Smart }
