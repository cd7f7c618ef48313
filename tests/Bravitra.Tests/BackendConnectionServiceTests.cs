/*
 * Checks BackendConnectionService against a real HttpListener on a loopback port. Each test starts
 * ServeOnceAsync before making the client call, so the listener is already waiting when the
 * request arrives. It then awaits the served task to compare the captured method, path,
 * Authorization header and body. The service's base address ends in /api/, and the tests expect
 * relative paths such as "auth/login" to land under it.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Bravitra.Utilities.Backend;

namespace Bravitra.Tests;

public sealed class BackendConnectionServiceTests : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly BackendConnectionService _service;

    public BackendConnectionServiceTests()
    {
        // HttpListener cannot bind port 0, so a free port is taken from the system first.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        // Stopping the probe releases the port so HttpListener can bind the same number.
        probe.Stop();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        // The tests expect relative paths to resolve under /api/, so "auth/login" arrives as
        // /api/auth/login.
        _service = new BackendConnectionService($"http://127.0.0.1:{port}/api/");
    }

    public void Dispose() => _listener.Close();

    private sealed class TokenResponse
    {
        public string? Token { get; set; }
    }

    private record Request(string Method, string Path, string? Authorization, string Body);

    // Answers one request with the given status and body, and returns what was asked.
    private async Task<Request> ServeOnceAsync(int status, string body)
    {
        // Waits for exactly one request. A second call to ServeOnceAsync, as in the token test,
        // serves the next request.
        var context = await _listener.GetContextAsync();
        using var reader = new StreamReader(context.Request.InputStream);
        var request = new Request(context.Request.HttpMethod, context.Request.Url!.AbsolutePath,
            context.Request.Headers["Authorization"], await reader.ReadToEndAsync());
        byte[] bytes = Encoding.UTF8.GetBytes(body);
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        await context.Response.OutputStream.WriteAsync(bytes);
        // Closing the response ends it, which lets the client's await complete.
        context.Response.Close();
        return request;
    }

    [Fact]
    public async Task Login_PostsCamelCaseJson_AndReadsTheToken()
    {
        // The task is started but not awaited, so the listener is waiting before PostAsync sends.
        // Awaiting it here would hang, because no request would ever arrive.
        var served = ServeOnceAsync(200, "{\"token\":\"abc.def\"}");

        using var response = await _service.PostAsync("auth/login", new { UserName = "ana", Password = "pw" });
        var token = await _service.ReadJsonResponseAsync<TokenResponse>(response);

        // The expected body shows the PascalCase properties serialized as camelCase JSON with no
        // whitespace. Authorization is null because no token was set.
        Assert.Equal(new Request("POST", "/api/auth/login", null, "{\"userName\":\"ana\",\"password\":\"pw\"}"), await served);
        Assert.Equal("abc.def", token?.Token);
    }

    [Fact]
    public async Task ReadJsonResponse_GivesDefaultForAFailedStatus()
    {
        var served = ServeOnceAsync(401, "{\"token\":\"abc.def\"}");

        using var response = await _service.GetAsync("releases");
        // The served task is awaited so the request has finished before reading. The test expects
        // null for a 401 even though the body holds a valid token.
        await served;

        Assert.Null(await _service.ReadJsonResponseAsync<TokenResponse>(response));
    }

    [Fact]
    public async Task SetAuthorizationToken_SendsTheBearerHeaderUntilCleared()
    {
        _service.SetAuthorizationToken("abc.def");
        var served = ServeOnceAsync(200, "{}");
        (await _service.GetAsync("releases")).Dispose();
        Assert.Equal("Bearer abc.def", (await served).Authorization);

        _service.ClearAuthorization();
        served = ServeOnceAsync(200, "{}");
        (await _service.GetAsync("releases")).Dispose();
        Assert.Null((await served).Authorization);
    }
}
