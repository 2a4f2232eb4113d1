/*
 * A fixed set of output formats, each pairing a label, extension and SevenZipType name with flags
 * for password, header-encryption and multi-volume support; Zip is the default and comes first in
 * All. EnsureExtension strips trailing known archive extensions and appends the format's own.
 */
using System.IO;

namespace MidaVel;

public sealed class ArchiveFormat
{
    /// <summary>
    /// The three flags are, in order, password, header-encryption and volume support.
    /// </summary>
    public static readonly ArchiveFormat SevenZip = new(
        ArchiveFormatKind.SevenZip, "7z", ".7z", "7z", true, true, true);
    public static readonly ArchiveFormat Zip = new(
        ArchiveFormatKind.Zip, "ZIP", ".zip", "zip", true, false, true);
    public static readonly ArchiveFormat Tar = new(
        ArchiveFormatKind.Tar, "TAR", ".tar", "tar", false, false, false);
    public static ArchiveFormat Default => Zip;

    public static readonly IReadOnlyList<ArchiveFormat> All = [Default, SevenZip, Tar];

    private ArchiveFormat(
        ArchiveFormatKind kind, string displayName, string extension, string sevenZipType,
        bool supportsPassword, bool supportsHeaderEncryption, bool supportsVolume)
    {
        Kind = kind;
        DisplayName = displayName;
        Extension = extension;
        SevenZipType = sevenZipType;
        SupportsPassword = supportsPassword;
        SupportsHeaderEncryption = supportsHeaderEncryption;
        SupportsVolume = supportsVolume;
    }

    public ArchiveFormatKind Kind { get; }
    public string DisplayName { get; }
    public string Extension { get; }
    public string SevenZipType { get; }
    public bool SupportsPassword { get; }
    public bool SupportsHeaderEncryption { get; }
    public bool SupportsVolume { get; }

    private static readonly HashSet<string> KnownArchiveExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".7z", ".zip", ".tar", ".gz", ".tgz", ".bz2", ".xz", ".rar", ".cab", ".iso"
    };

    public string EnsureExtension(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return path;
        }
        var name = path;
        // The loop removes stacked extensions one by one, matched case-insensitively. For 7z,
        // "data.tar.gz" loses .gz, then .tar, and becomes "data.7z". An unknown extension stops
        // the loop and stays, so "notes.txt" becomes "notes.txt.7z".
        while (true)
        {
            var extension = Path.GetExtension(name);
            if (string.IsNullOrEmpty(extension) || !KnownArchiveExtensions.Contains(extension))
            {
                break;
            }
            name = name[..^extension.Length];
        }
        return name + Extension;
    }
}

public enum ArchiveFormatKind { SevenZip, Zip, Tar }
