/*
 * Drives the native account client against AccountApi, an in-process handler. Each test loads
 * Routes with the status and JSON body for every "METHOD path" it needs, calls the client, and
 * then checks both the client's state and the recorded requests. The session store points below a
 * plain file, so nothing is ever saved and sessions live only in the client's memory. Most tests
 * first run SignInAsync to hold a token, then check the state that sign-in, registration, second
 * factor, sign-out, session management and error replies leave behind. The last tests check which
 * server hosts get that token.
 */
using System.Net;
using System.Net.Http.Json;
using SyroTro.Native.Services;
using Xunit;

namespace SyroTro.Native.Tests;

public sealed class NativeAccountClientTests : IDisposable
{
    /// <summary>
    /// A 43-character token is accepted while "short" is refused later on, so the test token's
    /// length matters.
    /// </summary>
    private static readonly string Token = new('A', 43);
    private static readonly Uri Voice = new("https://voice.example/");
    /// <summary>
    /// The generic text for server failures and for replies the client does not accept.
    /// </summary>
    private const string Unavailable = "Сервис аккаунтов временно недоступен. Попробуй снова.";
    private readonly string _folder = Directory.CreateTempSubdirectory("syrotro-accounts-").FullName;
    private readonly AccountApi _api = new();
    private readonly NativeAccountSessionStore _store;
    /// <summary>
    /// Built in the constructor because NewClient reads _store, which a field initializer cannot
    /// use.
    /// </summary>
    private readonly NativeAccountClient _client;

    public NativeAccountClientTests()
    {
        // The store's folder is a file, so Save fails with an IOException before it reaches DPAPI,
        // which Linux lacks; the client then keeps the session in memory only.
        var blocker = Path.Combine(_folder, "blocker");
        File.WriteAllText(blocker, "");
        _store = new NativeAccountSessionStore(Path.Combine(blocker, "account-session.dat"));
        // NewClient shares _api and _store, so any extra client talks to the same routes and
        // store.
        _client = NewClient();
    }

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task SignInWithoutSecondFactorFinishesAtOnce()
    {
        _api.Routes["POST login"] = (HttpStatusCode.OK, new { ok = true, token = Token });
        _api.Routes["GET session"] = (HttpStatusCode.OK, new { id = "s1", displayName = "Аня" });

        // Null from SignInAsync means no second factor is pending. The display name comes from the
        // GET session that follows login.
        Assert.Null(await _client.SignInAsync("anya", "password1", default));

        Assert.Equal("Аня", _client.DisplayName);
        Assert.False(_client.SessionSaved);
        Assert.Equal(Token, _client.GetSignalingToken(Voice));
        Assert.Equal(["POST login", "GET session"], _api.Requests.Select(request => request.Route));
        Assert.Contains("\"login\":\"anya\"", _api.Requests[0].Body);
        // The session request carries the token the login just returned as a bearer token.
        Assert.Equal(Token, _api.Requests[1].Token);
    }

    [Fact]
    public async Task SecondFactorSignInWaitsForAnAcceptedCode()
    {
        _api.Routes["POST login"] = (HttpStatusCode.Accepted, new { totpRequired = true, challenge = "c1" });
        // A 202 reply with totpRequired returns its challenge, and no token is held until the code
        // passes.
        Assert.Equal("c1", await _client.SignInAsync("anya", "password1", default));
        Assert.Null(_client.GetSignalingToken(Voice));

        _api.Routes["POST verify-totp"] = (HttpStatusCode.Unauthorized, null);
        var rejected = await Assert.ThrowsAsync<NativeAccountException>(
            () => _client.VerifyTwoFactorAsync("c1", "000000", default));
        Assert.Equal("Проверь код. Если он истёк, вернись к вводу пароля.", rejected.Message);
        // A rejected code leaves the client without a token and shows the "check the code" text.
        Assert.Null(_client.GetSignalingToken(Voice));

        _api.Routes["POST verify-totp"] = (HttpStatusCode.OK, new { ok = true, token = Token });
        _api.Routes["GET session"] = (HttpStatusCode.OK, new { id = "s1", displayName = "Аня" });
        await _client.VerifyTwoFactorAsync("c1", "123456", default);
        Assert.Equal(Token, _client.GetSignalingToken(Voice));
        // [^2] is the verify-totp request, because the GET session after it is last.
        Assert.Equal("{\"challenge\":\"c1\",\"code\":\"123456\"}", _api.Requests[^2].Body);
    }

    [Fact]
    public async Task RegistrationConfirmsTheEmailThenTakesTheNickname()
    {
        var challenge = new string('c', 32);
        _api.Routes["POST register"] = (HttpStatusCode.Accepted, new { challenge });
        _api.Routes["POST verify-email"] = (HttpStatusCode.Created, new { ok = true, token = Token });
        _api.Routes["GET session"] = (HttpStatusCode.OK, new { id = "s1" });
        // The server answers with the name it stored, which need not be the one that was sent.
        _api.Routes["POST profile"] = (HttpStatusCode.OK, new { id = "s1", displayName = "Anya_2" });

        // A 202 from register returns the challenge, which VerifyEmailAsync then sends with the
        // code. Its 201 reply carries the token.
        Assert.Equal(challenge, await _client.RegisterAsync("anya", "password1", "anya@mail.example", default));
        await _client.VerifyEmailAsync(challenge, "123456", default);
        // A new account has no display name yet, which sends the sign-in window to the nickname step.
        Assert.Null(_client.DisplayName);
        await _client.SetDisplayNameAsync("Anya", default);

        Assert.Equal("Anya_2", _client.DisplayName);
        // The profile request sends the typed name with the token, while DisplayName takes the
        // stored "Anya_2".
        Assert.Equal((Token, "{\"displayName\":\"Anya\"}"), (_api.Requests[^1].Token, _api.Requests[^1].Body));
    }

    [Fact]
    public async Task RegistrationErrorsNameTheirField()
    {
        _api.Routes["POST register"] = (HttpStatusCode.Conflict, new { error = "Логин занят.", field = "login" });
        var taken = await Assert.ThrowsAsync<NativeAccountException>(
            () => _client.RegisterAsync("anya", "password1", "anya@mail.example", default));
        // On 409 the message and the field come straight from the JSON body.
        Assert.Equal(("Логин занят.", "login"), (taken.Message, taken.Field));

        // Without a JSON body the generic text is used and no field is named.
        _api.Routes["POST register"] = (HttpStatusCode.BadRequest, null);
        var invalid = await Assert.ThrowsAsync<NativeAccountException>(
            () => _client.RegisterAsync("anya", "password1", "anya@mail.example", default));
        Assert.Equal(("Проверь данные и попробуй снова.", null), (invalid.Message, invalid.Field));
    }

    [Fact]
    public async Task NicknameThatTheServerDoesNotEchoLeavesTheNameAlone()
    {
        await SignInAsync();
        _api.Routes["POST profile"] = (HttpStatusCode.OK, new { id = "s1" });

        // A profile reply with no displayName counts as a failure.
        var failure = await Assert.ThrowsAsync<NativeAccountException>(
            () => _client.SetDisplayNameAsync("Anya", default));
        Assert.Equal(Unavailable, failure.Message);
        Assert.Equal("Аня", _client.DisplayName);
    }

    // A saved session can't be restored here: Load reads the file through DPAPI, which throws
    // PlatformNotSupportedException on Linux. What runs is the unsaved session of a sign-in whose
    // Save failed, and it is not restored.
    [Fact]
    public async Task SessionThatWasNotSavedIsNotRestored()
    {
        await SignInAsync();
        _api.Requests.Clear();

        // A fresh client over the same store finds nothing and sends no request.
        Assert.False(await NewClient().RestoreSessionAsync(default));
        Assert.Empty(_api.Requests);
    }

    /// <summary>
    /// 204 and 401 both count as signed out, since a 401 means the server no longer knows the
    /// token. Only a 500 keeps the session.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.NoContent, true)]
    [InlineData(HttpStatusCode.Unauthorized, true)]
    [InlineData(HttpStatusCode.InternalServerError, false)]
    public async Task SignOutClearsTheSessionUnlessTheServerFails(HttpStatusCode status, bool signedOut)
    {
        await SignInAsync();
        _api.Routes["POST logout"] = (status, null);

        if (signedOut)
        {
            await _client.SignOutAsync();
        }
        else
        {
            Assert.Equal(Unavailable, (await Assert.ThrowsAsync<NativeAccountException>(_client.SignOutAsync)).Message);
        }

        Assert.Equal(signedOut, _client.GetSignalingToken(Voice) is null);
        Assert.Equal(signedOut, _client.DisplayName is null);
        // In every case the logout request carried the token, including the 500 case, where the
        // session stays.
        Assert.Equal(Token, _api.Requests[^1].Token);
    }

    [Fact]
    public async Task SessionListAndARevokeThatSignsOut()
    {
        await SignInAsync();
        _api.Routes["GET sessions"] = (HttpStatusCode.OK, new
        {
            signedOut = false,
            sessions = new[] { new { id = "s1", client = "SyroTro Native", current = true, deviceName = "PC" } }
        });
        _api.Routes["POST sessions/revoke"] = (HttpStatusCode.OK, new { signedOut = true, sessions = Array.Empty<object>() });

        var listed = await _client.ManageSessionsAsync();
        // A listing that reports signedOut false leaves the token in place.
        Assert.Equal(("s1", true, "PC"), (listed.Sessions.Single().Id, listed.Sessions[0].Current, listed.Sessions[0].DeviceName));
        Assert.NotNull(_client.GetSignalingToken(Voice));

        // "all" is sent as the revoke id. A reply with signedOut true clears the token and the
        // name.
        Assert.True((await _client.ManageSessionsAsync("all")).SignedOut);
        Assert.Equal("{\"id\":\"all\"}", _api.Requests[^1].Body);
        Assert.Null(_client.GetSignalingToken(Voice));
        Assert.Null(_client.DisplayName);
        // With no token left, a further call is refused with the session-expired text.
        Assert.Equal("Сеанс истёк. Войди в аккаунт снова.",
            (await Assert.ThrowsAsync<NativeAccountException>(() => _client.ManageSessionsAsync())).Message);
    }

    [Fact]
    public async Task RevokingAGoneSessionListsAgainAndAnExpiredTokenSignsOut()
    {
        await SignInAsync();
        // A revoke that finds nothing (404) is followed by a fresh GET sessions, whose result is
        // returned.
        _api.Routes["POST sessions/revoke"] = (HttpStatusCode.NotFound, null);
        _api.Routes["GET sessions"] = (HttpStatusCode.OK, new { signedOut = false, sessions = Array.Empty<object>() });

        Assert.False((await _client.ManageSessionsAsync("s2")).SignedOut);
        Assert.Equal(["POST sessions/revoke", "GET sessions"], _api.Requests.TakeLast(2).Select(request => request.Route));

        _api.Routes["GET sessions"] = (HttpStatusCode.Unauthorized, null);
        // Here a 401 is answered as signed out rather than thrown, and the token is dropped.
        Assert.True((await _client.ManageSessionsAsync()).SignedOut);
        Assert.Null(_client.GetSignalingToken(Voice));
    }

    [Fact]
    public async Task TwoFactorSetupEnableAndDisable()
    {
        await SignInAsync();
        _api.Routes["GET session"] = (HttpStatusCode.OK, new { id = "s1", displayName = "Аня", totpEnabled = false });
        _api.Routes["POST totp/setup"] = (HttpStatusCode.OK, new { secret = "JBFHX9CSUMMI2IFV", qr = "data:image/png;base64,iVBORw0KGgo=" });
        _api.Routes["POST totp/enable"] = (HttpStatusCode.OK, new { recoveryCodes = new[] { "r1-a", "r2-b" } });
        _api.Routes["POST totp/disable"] = (HttpStatusCode.NoContent, null);

        // The totpEnabled flag is read from GET session.
        Assert.False(await _client.IsTwoFactorEnabledAsync(default));
        Assert.Equal(("JBFHX9CSUMMI2IFV", "data:image/png;base64,iVBORw0KGgo="),
            await _client.StartTwoFactorSetupAsync("password1", default));
        Assert.Equal(["r1-a", "r2-b"], await _client.EnableTwoFactorAsync("123456", default));
        await _client.DisableTwoFactorAsync("password1", "654321", default);

        Assert.Equal(["POST totp/setup", "POST totp/enable", "POST totp/disable"],
            _api.Requests.TakeLast(3).Select(request => request.Route));
        // TakeLast(4) also covers that GET session, so all four two-factor calls carry the token.
        Assert.All(_api.Requests.TakeLast(4), request => Assert.Equal(Token, request.Token));
        Assert.Equal("{\"password\":\"password1\",\"code\":\"654321\"}", _api.Requests[^1].Body);
    }

    [Fact]
    public async Task TwoFactorFailuresKeepTheSession()
    {
        await SignInAsync();
        // Each route gives a reply the client refuses: a 401 from setup, an empty list of recovery
        // codes, a 200 where disable is expected to succeed, and a 401 on the session read.
        _api.Routes["POST totp/setup"] = (HttpStatusCode.Unauthorized, null);
        _api.Routes["POST totp/enable"] = (HttpStatusCode.OK, new { recoveryCodes = Array.Empty<string>() });
        _api.Routes["POST totp/disable"] = (HttpStatusCode.OK, null);
        _api.Routes["GET session"] = (HttpStatusCode.Unauthorized, null);

        await Fails("Проверь пароль и состояние двухфакторной защиты.",
            () => _client.StartTwoFactorSetupAsync("wrong", default));
        await Fails(Unavailable, () => _client.EnableTwoFactorAsync("123456", default));
        await Fails(Unavailable, () => _client.DisableTwoFactorAsync("password1", "123456", default));
        // Unlike a revoke, an expired session here only reports itself.
        await Fails("Сеанс истёк. Войди в аккаунт снова.", () => _client.IsTwoFactorEnabledAsync(default));
        // None of these failures drops the token.
        Assert.Equal(Token, _client.GetSignalingToken(Voice));
    }

    [Fact]
    public async Task TooManyRequestsAndUnexpectedAnswersAreReported()
    {
        _api.Routes["POST login"] = (HttpStatusCode.TooManyRequests, null);
        // The login and register texts for 429 differ by one word, so each is checked on its own.
        await Fails("Слишком много попыток. Подожди и попробуй снова.",
            () => _client.SignInAsync("anya", "password1", default));
        _api.Routes["POST register"] = (HttpStatusCode.TooManyRequests, null);
        await Fails("Слишком много попыток. Подожди немного и попробуй снова.",
            () => _client.RegisterAsync("anya", "password1", "anya@mail.example", default));
        // The route is set before SignInAsync, which does not touch it.
        _api.Routes["POST totp/enable"] = (HttpStatusCode.TooManyRequests, null);
        await SignInAsync();
        await Fails("Слишком много попыток. Подожди и попробуй снова.",
            () => _client.EnableTwoFactorAsync("123456", default));

        // A client with no session, so any token it held could only come from these replies.
        var signedOut = NewClient();
        _api.Routes["POST login"] = (HttpStatusCode.InternalServerError, null);
        await Fails(Unavailable, () => signedOut.SignInAsync("anya", "password1", default));
        // Refused replies: a 500, a 202 with no totpRequired, an OK login with a token of the
        // wrong length, and a register answered with 200 instead of 202.
        _api.Routes["POST login"] = (HttpStatusCode.Accepted, new { challenge = "c1" });
        await Fails(Unavailable, () => signedOut.SignInAsync("anya", "password1", default));
        _api.Routes["POST login"] = (HttpStatusCode.OK, new { ok = true, token = "short" });
        await Fails(Unavailable, () => signedOut.SignInAsync("anya", "password1", default));
        _api.Routes["POST register"] = (HttpStatusCode.OK, new { challenge = new string('c', 32) });
        await Fails(Unavailable, () => signedOut.RegisterAsync("anya", "password1", "anya@mail.example", default));
        Assert.Null(signedOut.GetSignalingToken(Voice));
    }

    [Theory]
    [InlineData("https://voice.example/")]
    [InlineData("https://web.voice.example/")]
    [InlineData("https://alt.voice.example/")]
    public async Task SignalingServersThatDemandTheTokenGetIt(string server)
    {
        await SignInAsync();

        Assert.Equal(Token, _client.GetSignalingToken(new Uri(server)));
        await using var signaling = new SyroTroSignalingClient();
        // A signaling client with no token is refused by these servers before it connects.
        await Assert.ThrowsAsync<InvalidOperationException>(() => signaling.ConnectAsync(new Uri(server), "client"));
    }

    [Theory]
    [InlineData("https://voicehub.example/")]
    [InlineData("https://rooms.voice.example/")]
    [InlineData("https://voice.example:8443/")]
    [InlineData("http://voice.example/")]
    public async Task TokenStaysAwayFromOtherServers(string server)
    {
        await SignInAsync();

        Assert.Null(_client.GetSignalingToken(new Uri(server)));
    }

    /// <summary>
    /// The base path matches the prefix AccountApi strips off to build its route keys.
    /// </summary>
    private NativeAccountClient NewClient() => new(
        new HttpClient(_api) { BaseAddress = new Uri("https://web.voice.example/api/accounts/native/") }, _store);

    private async Task SignInAsync()
    {
        _api.Routes["POST login"] = (HttpStatusCode.OK, new { ok = true, token = Token });
        _api.Routes["GET session"] = (HttpStatusCode.OK, new { id = "s1", displayName = "Аня" });
        Assert.Null(await _client.SignInAsync("anya", "password1", default));
    }

    /// <summary>
    /// Asserts that the call throws NativeAccountException and that the exception carries the given
    /// message.
    /// </summary>
    private static async Task Fails(string message, Func<Task> call)
        => Assert.Equal(message, (await Assert.ThrowsAsync<NativeAccountException>(call)).Message);

    /// <summary>
    /// The account API in process: each "METHOD path" answers with its status and JSON body, and
    /// every request is recorded with its bearer token and body.
    /// </summary>
    private sealed class AccountApi : HttpMessageHandler
    {
        /// <summary>
        /// Keyed "METHOD path", for example "POST login". A null body sends no content.
        /// </summary>
        public Dictionary<string, (HttpStatusCode Status, object? Body)> Routes { get; } = [];
        /// <summary>
        /// Token is the bearer parameter, or null when there is none. Body is empty when the
        /// request had no content.
        /// </summary>
        public List<(string Route, string? Token, string Body)> Requests { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Keeps only the path after the base address, giving keys such as "POST
            // sessions/revoke".
            var route = $"{request.Method} {request.RequestUri!.AbsolutePath["/api/accounts/native/".Length..]}";
            Requests.Add((route, request.Headers.Authorization?.Parameter,
                request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken)));
            // An unregistered route throws here, because the dictionary indexer is used.
            var (status, body) = Routes[route];
            var response = new HttpResponseMessage(status);
            if (body is not null)
            {
                response.Content = JsonContent.Create(body);
            }
            return response;
        }
    }
}
