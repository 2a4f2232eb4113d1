/*
 * SevenZipKernel against the real 7zz: extraction, compression to each format, password errors
 * told apart from other failures, and cancellation that stops the process and cleans up.
 */
using System.IO;

namespace MidaVel.Tests;

public sealed class SevenZipKernelTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own fresh temporary folder, and Dispose deletes it with all its
    /// contents.
    /// </summary>
    private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + "")).FullName;

    public void Dispose() => Directory.Delete(dir, true);

    private string P(string name) => Path.Combine(dir, name);

    private string Write(string name, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(P(name))!);
        File.WriteAllText(P(name), text);
        return P(name);
    }

    /// <summary>
    /// Seeding Random with n gives the same bytes for the same length. The random data barely
    /// compresses, so output sizes stay near n.
    /// </summary>
    private static byte[] Noise(int n) { var b = new byte[n]; new Random(n).NextBytes(b); return b; }

    /// <summary>
    /// Runs the callback synchronously inside Report. The test can therefore cancel while the job
    /// is still running.
    /// </summary>
    private sealed class Sync<T>(Action<T> a) : IProgress<T> { public void Report(T v) => a(v); }

    [Theory, InlineData("zip"), InlineData("7z")]
    public async Task ExtractsArchiveMadeBy7zz(string type)
    {
        // [..^6] cuts "/b.txt" from the returned path, so the folder d is added and stored as
        // d/b.txt. The Chinese name checks that non-ASCII entry names survive.
        AppSandbox.SevenZip("a", "-t" + type, P("x." + type), Write("s/文件.txt", "中文"), Write("s/d/b.txt", "b")[..^6], "-bso0");
        await SevenZipKernel.ExtractAsync(P("x." + type), P("out"), null, null, default);
        Assert.Equal("中文", File.ReadAllText(P("out/文件.txt")));
        Assert.Equal("b", File.ReadAllText(P("out/d/b.txt")));
    }

    // 7z has a password, header encryption and 1 KB volumes; junk at the output is overwritten.
    [Theory, InlineData("7z"), InlineData("zip"), InlineData("tar")]
    public async Task CompressesAndReadsBack(string type)
    {
        var format = ArchiveFormat.All.Single(f => f.SevenZipType == type);
        var text = Convert.ToBase64String(Noise(3000));
        var output = Write("o" + format.Extension, "junk");
        var password = type == "7z" ? "p w'\"" : null;
        await SevenZipKernel.CompressAsync([Write("s/文件.txt", "中文"), Write("s/d/b.txt", text)[..^6]],
            new CompressOptions(output, format, password, type == "7z" ? "1k" : "", true), null, default);
        Assert.Equal(type == "7z", File.Exists(output + ".003"));
        // Listing with an empty -p must fail on the first volume, which shows the headers are
        // encrypted. -bse1 sends 7-Zip's errors into the captured output.
        if (type == "7z") Assert.Contains("Cannot open encrypted archive", AppSandbox.Exec("7zz", "l", "-p", "-bse1", output + ".001").Output);
        await SevenZipKernel.ExtractAsync(type == "7z" ? output + ".001" : output, P("out"), password, null, default);
        Assert.Equal("中文", File.ReadAllText(P("out/文件.txt")));
        Assert.Equal(text, File.ReadAllText(P("out/d/b.txt")));
    }

    /// <summary>
    /// The zip case gives a wrong password and the 7z case gives none. Both must be flagged as
    /// password errors and must leave no output folder.
    /// </summary>
    [Theory, InlineData("zip", "bad"), InlineData("7z", null)]
    public async Task WrongPasswordIsReported(string type, string? password)
    {
        var format = ArchiveFormat.All.Single(f => f.SevenZipType == type);
        var x = P("x." + type);
        await SevenZipKernel.CompressAsync([Write("a", "a")], new CompressOptions(x, format, "right", ""), null, default);
        Task Extract(string archive) => SevenZipKernel.ExtractAsync(archive, P("out"), password, null, default);
        var ex = await Assert.ThrowsAsync<SevenZipException>(() => Extract(x));
        Assert.True(ex.IsPasswordError);
        Assert.False(Directory.Exists(P("out")));
        // A plain text file is not an archive. It must fail with IsPasswordError false and carry
        // 7-Zip's own message.
        ex = await Assert.ThrowsAsync<SevenZipException>(() => Extract(P("a")));
        Assert.False(ex.IsPasswordError);
        Assert.Contains("Cannot open the file as archive", ex.Message);
    }

    [Fact]
    public async Task CancelKillsRunningJobs()
    {
        // Each job is cancelled from a progress report, the compression into volumes once it names the file.
        File.WriteAllBytes(P("r.bin"), Noise(24_000_000));
        using var cts = new CancellationTokenSource();
        // Cancels as soon as a report names r.bin; the number in the tuple is ignored.
        var onName = new Sync<(int, string? Name)>(r => { if (r.Name == "r.bin") cts.Cancel(); });
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => SevenZipKernel.CompressAsync([P("r.bin")],
            new CompressOptions(P("c.7z"), ArchiveFormat.SevenZip, null, "1m"), onName, cts.Token));
        // Cancelling must leave no c.7z volume behind.
        Assert.Empty(Directory.GetFiles(dir, "c.7z*"));

        File.WriteAllBytes(P("r.bin"), Noise(6_000_000));
        AppSandbox.SevenZip("a", "-m0=PPMd", P("p.7z"), P("r.bin"), "-bso0"); // PPMd is slow to decode
        using var cts2 = new CancellationTokenSource();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => SevenZipKernel.ExtractAsync(
            P("p.7z"), P("out"), null, new Sync<(int, string?)>(_ => cts2.Cancel()), cts2.Token));
        Assert.False(Directory.Exists(P("out")));
    }
}
