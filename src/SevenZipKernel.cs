/*
 * Drives the 7-Zip command-line program (7z.exe beside the program, else 7zz on PATH): extracts one
 * archive into a staging folder and compresses files and folders to one of the ArchiveFormats.
 * Progress comes from 7-Zip's -bsp1 percentages on stdout and errors from its stderr. Cancelling
 * kills the process and removes what the job wrote. Also computes file MD5s.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace MidaVel;

public static class SevenZipKernel
{
    // Answer yes to everything, keep the log quiet, send progress alone to stdout and errors to
    // stderr, print UTF-8, and take names literally rather than as wildcards.
    private static readonly string[] CommonSwitches = ["-y", "-bb0", "-bso0", "-bsp1", "-bse2", "-sccUTF-8", "-spd"];

    // One progress update, e.g. "42% 3 - dir/name.txt": percent, an optional file count, then an
    // operation mark and the current name.
    private static readonly Regex ProgressPattern = new(@"^(\d{1,3})%(?:\s+\d+)?(?:\s+\S\s+(.+))?$");

    private static readonly Encoding Utf8 = new UTF8Encoding(false);

    private static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

    private static readonly string BundledExe = Path.Combine(AppContext.BaseDirectory, "7z.exe");

    private static string Executable => File.Exists(BundledExe) ? BundledExe : "7zz";

    public static Task<string> ComputeMd5Async(string path) => Task.Run(() =>
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16);
        using var md5 = MD5.Create();
        return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    });

    public static async Task ExtractAsync(string archive, string staging, string? password,
        IProgress<(int Percent, string? FileName)>? progress, CancellationToken ct)
    {
        staging = Path.GetFullPath(staging);
        try
        {
            // -p is always given, so 7-Zip never prompts: with no password an encrypted archive
            // fails as a wrong password. Exit code 1 means warnings only, so the files are there.
            await RunAsync("x", ["-p" + (password ?? ""), "-o" + staging, "--", Path.GetFullPath(archive)],
                progress, ct, 1).ConfigureAwait(false);
        }
        catch
        {
            DeleteFolder(staging);
            throw;
        }
    }

    public static async Task CompressAsync(IReadOnlyList<string> paths, CompressOptions options,
        IProgress<(int Percent, string? FileName)>? progress, CancellationToken ct)
    {
        var output = Path.GetFullPath(options.OutputPath);
        var format = options.Format;
        if (options.OverwriteExisting) OutputFiles(output).ForEach(File.Delete);
        var existing = new HashSet<string>(OutputFiles(output), StringComparer.OrdinalIgnoreCase);

        var args = new List<string> { "-t" + format.SevenZipType };
        if (format.SupportsPassword && !string.IsNullOrEmpty(options.Password))
        {
            args.Add("-p" + options.Password);
            if (format.SupportsHeaderEncryption) args.Add("-mhe=on");
        }
        if (format.SupportsVolume && !string.IsNullOrWhiteSpace(options.Volume))
            args.Add("-v" + options.Volume.Trim());
        args.Add("--");
        args.Add(output);
        // 7-Zip stores a full path under its last component, so "/x/d/" is added as "d/…".
        args.AddRange(paths.Select(p => Path.GetFullPath(p).TrimEnd('\\', '/')));
        try
        {
            await RunAsync("a", args, progress, ct, 0).ConfigureAwait(false);
        }
        catch
        {
            foreach (var file in OutputFiles(output).Where(f => !existing.Contains(f))) TryDelete(file);
            throw;
        }
    }

    private static async Task RunAsync(string command, IEnumerable<string> args,
        IProgress<(int, string?)>? progress, CancellationToken ct, int highestGoodExitCode)
    {
        ct.ThrowIfCancellationRequested();
        var commandLine = string.Join(" ", CommonSwitches.Prepend(command).Concat(args).Select(Quote));
        var info = new ProcessStartInfo(Executable, commandLine)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Utf8,
            StandardErrorEncoding = Utf8,
        };
        // 7zz decodes its arguments and encodes file names by the locale.
        if (!IsWindows) info.EnvironmentVariables["LC_ALL"] = info.EnvironmentVariables["LANG"] = "C.UTF-8";

        Process process;
        try
        {
            process = Process.Start(info)!;
        }
        catch (Win32Exception ex)
        {
            throw new SevenZipException($"无法启动 7-Zip（{Executable}）：{ex.Message}");
        }
        using (process)
        {
            process.StandardInput.Close();
            var stdout = Task.Run(() => ReadProgress(process.StandardOutput, progress));
            var stderr = Task.Run(() => process.StandardError.ReadToEnd());
            // A killed process closes its pipes, so both reads and the wait below end.
            using (ct.Register(Kill))
            {
                await Task.WhenAll(stdout, stderr).ConfigureAwait(false);
                await Task.Run(() => process.WaitForExit()).ConfigureAwait(false);
            }
            ct.ThrowIfCancellationRequested();
            var code = process.ExitCode;
            if (code >= 0 && code <= highestGoodExitCode) return;
            // 7-Zip's own text, e.g. "ERROR: Wrong password : a.txt" or "Cannot open encrypted
            // archive. Wrong password?", which is how a missing or wrong password shows.
            var message = string.Join(" ",
                stderr.Result.Split('\r', '\n').Select(l => l.Trim()).Where(l => l.Length > 0));
            throw new SevenZipException(message.Length > 0 ? message : $"7-Zip 执行失败（退出代码 {code}）",
                message.IndexOf("Wrong password", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        void Kill()
        {
            try { process.Kill(); } catch (InvalidOperationException) { } catch (Win32Exception) { }
        }
    }

    // Updates are separated by backspaces (or line breaks); each piece between them is one update.
    private static void ReadProgress(StreamReader reader, IProgress<(int, string?)>? progress)
    {
        var buffer = new char[4096];
        var piece = new StringBuilder();
        int read;
        while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
        {
            for (var i = 0; i < read; i++)
            {
                if (buffer[i] is not ('\b' or '\r' or '\n'))
                {
                    piece.Append(buffer[i]);
                    continue;
                }
                var match = ProgressPattern.Match(piece.ToString().Trim());
                piece.Clear();
                if (match.Success)
                {
                    var name = match.Groups[2].Success ? match.Groups[2].Value : null;
                    progress?.Report((Math.Min(100, int.Parse(match.Groups[1].Value)), name));
                }
            }
        }
    }

    // Windows programs split the command line by the C runtime's rules; Mono on Unix splits it like
    // a shell, where single quotes keep every character.
    private static string Quote(string arg)
    {
        if (!IsWindows) return "'" + arg.Replace("'", "'\\''") + "'";
        // Backslashes before a quote or the end are doubled, and each quote gets a backslash.
        var escaped = Regex.Replace(arg, @"(\\*)(""|$)", m => m.Groups[1].Value + m.Value.Replace("\"", "\\\""));
        return "\"" + escaped + "\"";
    }

    // The output, its volumes (name.001, …) and the .tmp pieces 7-Zip writes (name.tmp, name.001.tmp, …).
    private static List<string> OutputFiles(string output)
    {
        var folder = Path.GetDirectoryName(output)!;
        var name = Path.GetFileName(output);
        if (!Directory.Exists(folder)) return [];
        return Directory.EnumerateFiles(folder, name + "*")
            .Where(f => Regex.IsMatch(Path.GetFileName(f).Substring(name.Length), @"^(\.\d{3,})?(\.tmp)?$"))
            .ToList();
    }

    private static void DeleteFolder(string folder)
    {
        try { Directory.Delete(folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    private static void TryDelete(string file)
    {
        try { File.Delete(file); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}

public sealed class SevenZipException(string message, bool isPasswordError = false) : Exception(message)
{
    public bool IsPasswordError { get; } = isPasswordError;
}
