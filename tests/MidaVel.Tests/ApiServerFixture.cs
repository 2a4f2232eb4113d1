/*
 * StubServer runs stubs/ApiServer on a free loopback port with the given switches and waits until
 * it answers. ApiServerFixture is the shared one, with an account per purpose so points stay apart.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace MidaVel.Tests;

public class StubServer : IDisposable
{
    private readonly Process _process;
    private readonly StringBuilder _log = new();

    public string BaseUrl { get; }

    public StubServer(params string[] switches)
    {
        BaseUrl = $"http://127.0.0.1:{FreePort()}";

        var args = $"\"{FindServerDll()}\" --urls {BaseUrl} {string.Join(" ", switches)}";
        _process = Process.Start(new ProcessStartInfo("dotnet", args)
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
        })!;
        DataReceivedEventHandler keep = (_, e) => { lock (_log) _log.AppendLine(e.Data); };
        _process.OutputDataReceived += keep;
        _process.ErrorDataReceived += keep;
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        // Any HTTP answer (a 401 here) means it is listening.
        using var http = new HttpClient();
        for (var deadline = DateTime.UtcNow.AddSeconds(30); ; Thread.Sleep(100))
        {
            if (_process.HasExited || DateTime.UtcNow > deadline)
            {
                Dispose();
                throw new InvalidOperationException("ApiServer did not start:\n" + _log);
            }
            try
            {
                http.GetAsync(BaseUrl + "/api/system/point").GetAwaiter().GetResult().Dispose();
                return;
            }
            catch (HttpRequestException)
            {
            }
        }
    }

    // A loopback port that was free a moment ago.
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public async Task<ApiClient> SignInAsync(string email)
    {
        var client = new ApiClient { ApiBase = BaseUrl };
        await client.LoginAsync(email, "secret"); // every test account's password
        return client;
    }

    // stubs/ApiServer/bin/<Configuration>/net10.0/, with the Configuration of our own bin path.
    private static string FindServerDll()
    {
        var baseDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\');
        var configuration = Path.GetFileName(Path.GetDirectoryName(baseDir));
        for (var dir = new DirectoryInfo(baseDir); dir != null; dir = dir.Parent)
        {
            var dll = Path.Combine(dir.FullName, "stubs", "ApiServer", "bin", configuration, "net10.0", "ApiServer.dll");
            if (File.Exists(dll))
            {
                return dll;
            }
        }

        throw new FileNotFoundException($"No {configuration} build of stubs/ApiServer above {baseDir}");
    }

    public void Dispose()
    {
        if (!_process.HasExited)
        {
            _process.Kill();
        }
        _process.WaitForExit(5000);
        _process.Dispose();
    }
}

public sealed class ApiServerFixture() : StubServer(
    "--account", "points@example.com:secret:20",
    "--account", "lookup@example.com:secret:5",
    "--account", "broke@example.com:secret:0");
