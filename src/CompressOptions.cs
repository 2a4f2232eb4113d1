/*
 * An immutable record carrying the settings for one compression job.
 */
namespace MidaVel;

public sealed record CompressOptions(
    string OutputPath,
    ArchiveFormat Format,
    string? Password,
    string Volume,
    bool OverwriteExisting = false);
