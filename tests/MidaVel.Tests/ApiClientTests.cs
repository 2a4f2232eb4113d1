/*
 * The real ApiClient against the stand-in server: sign-in, refresh, password upload and lookup on
 * both endpoints, and the refusals a user reads.
 */
namespace MidaVel.Tests;

/// <summary>
/// Runs the real ApiClient against the shared ApiServerFixture, whose three accounts start with 20,
/// 5 and 0 points so balance checks in different tests don't interfere. Tests that need other
/// server behaviour build their own: a StubServer with switches, a bare HttpListener giving one
/// canned reply, or an address where nothing listens.
/// </summary>
public sealed class ApiClientTests(ApiServerFixture server) : IClassFixture<ApiServerFixture>
{
    /// <summary>
    /// The "N" format gives 32 hex digits, so each call is a fresh key and uploads never meet those
    /// of other tests or earlier runs on the shared server.
    /// </summary>
    private static string NewMd5() => Guid.NewGuid().ToString("N");

    [Fact]
    public async Task SignInGivesTokenWithExpiryThenPoints()
    {
        using var client = await server.SignInAsync("points@example.com");
        // A null expiry becomes 0 and fails the range; a token valid for one hour gives about 3600
        // seconds.
        var secondsLeft = (AuthToken.GetExpiry(client.Token) - DateTimeOffset.UtcNow)?.TotalSeconds;
        Assert.InRange(secondsLeft ?? 0, 3500, 3700);
        // 20 is the balance the fixture gives this account.
        Assert.Equal(20, await client.GetPointAsync());
    }

    [Fact]
    public async Task RefreshGivesWorkingTokenAndRevokesOldOne()
    {
        using var client = await server.SignInAsync("points@example.com");
        var old = client.Token;
        var fresh = await client.RefreshTokenAsync();
        Assert.NotEqual(old, fresh);
        await client.GetPointAsync(); // sent with the new token

        // Putting the old token back checks that the refresh revoked it rather than only issuing a
        // second one.
        client.Token = old;
        var ex = await Assert.ThrowsAsync<ApiException>(() => client.GetPointAsync());
        Assert.True(ex.IsAuthError);
    }

    [Fact]
    public async Task UploadedPasswordsAreCandidatesForOnePoint()
    {
        using var client = await server.SignInAsync("lookup@example.com");
        var md5 = NewMd5();
        await client.UploadPasswordAsync("a.zip", 10, md5, "first");
        await client.UploadPasswordAsync("a.zip", 10, md5, "second");
        // Read after both uploads, so the difference below comes only from the lookup.
        var before = await client.GetPointAsync();

        // Both passwords for the same name, size and MD5 come back, in upload order.
        Assert.Equal(["first", "second"], await client.QueryPasswordCandidatesAsync("a.zip", 10, md5));
        Assert.Equal(before - 1, await client.GetPointAsync());
    }

    [Fact]
    public async Task OlderEndpointAnswersWhenCandidatesAreMissing()
    {
        // Its own server without the candidates endpoint, with one account holding 5 points; it is
        // disposed when the test ends.
        using var legacy = new StubServer("--no-candidates", "--account", "old@example.com:secret:5");
        using var client = await legacy.SignInAsync("old@example.com");
        var md5 = NewMd5();
        await client.UploadPasswordAsync("a.zip", 10, md5, "legacy");

        var ex = await Assert.ThrowsAsync<ApiException>(() => client.QueryPasswordCandidatesAsync("a.zip", 10, md5));
        Assert.True(ex.IsNotFound);
        Assert.Equal("legacy", await client.QueryPasswordAsync("a.zip", 10, md5));
    }

    [Fact]
    public async Task RefusalsCarryTheServerMessage()
    {
        using var client = new ApiClient { ApiBase = server.BaseUrl };
        var wrong = await Assert.ThrowsAsync<ApiException>(() => client.LoginAsync("points@example.com", "wrong"));
        Assert.Equal("邮箱或密码错误", wrong.Message);

        await client.LoginAsync("broke@example.com", "secret");
        // This account has 0 points, so the lookup is refused and the balance stays 0.
        var broke = await Assert.ThrowsAsync<ApiException>(() => client.QueryPasswordCandidatesAsync("a.zip", 1, NewMd5()));
        Assert.Equal("积分不足，请邀请好友获取积分", broke.Message);
        Assert.Equal(0, await client.GetPointAsync());
    }

    [Theory]
    [InlineData("{\"message\":null,\"errors\":null}")]
    [InlineData("{\"message\":\" \",\"errors\":{}}")]
    public async Task AnErrorWithoutTextGetsTheStatusText(string body)
    {
        // The listener answers exactly one request with status 500, and neither body carries
        // usable text, so the client falls back to the status code.
        var port = StubServer.FreePort();
        using var service = new System.Net.HttpListener();
        service.Prefixes.Add($"http://127.0.0.1:{port}/");
        service.Start();
        var answered = Task.Run(async () =>
        {
            var context = await service.GetContextAsync();
            context.Response.StatusCode = 500;
            var bytes = System.Text.Encoding.UTF8.GetBytes(body);
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        });

        using var client = new ApiClient { ApiBase = $"http://127.0.0.1:{port}", Token = "any" };
        var ex = await Assert.ThrowsAsync<ApiException>(() => client.GetPointAsync());
        Assert.Equal("请求失败 (500)", ex.Message);
        // Awaiting the reply task makes any failure inside it fail the test.
        await answered;
    }

    [Fact]
    public async Task BlankInputIsRejectedBeforeAnyRequest()
    {
        // Nothing listens on port 1: a request that went out would throw something else.
        using var client = new ApiClient { ApiBase = "http://127.0.0.1:1", Token = "unused" };
        var login = await Assert.ThrowsAsync<ApiException>(() => client.LoginAsync(" ", "x"));
        Assert.Equal("请输入邮箱和密码", login.Message);
        var lookup = await Assert.ThrowsAsync<ApiException>(() => client.QueryPasswordCandidatesAsync("a.zip", 1, " "));
        Assert.Equal("缺少文件 MD5 值", lookup.Message);
    }
}
