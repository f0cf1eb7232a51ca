/*
 * Runs the signaling client against a real Node signaling server, started once for the whole test
 * class, and checks traffic in both directions. What the client sends is read back from the
 * server's per-client log. What the client raises is driven by events and acknowledgements the
 * server is told to send. The fixture starts the server, waits for its "ready" line and offers
 * control calls keyed by client token. Each test has a fresh client and token, so the shared
 * server keeps tests apart. Tests queue a reply before sending the request it answers.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using SocketIOClient;
using SyroTro.Native.Models;
using SyroTro.Native.Services;
using Xunit;

namespace SyroTro.Native.Tests;

/// <summary>
/// Starts tests/SignalingServer/server.js on a free localhost port over HTTPS, with the certificate
/// that make-cert.sh made and trusted, and drives it through its control endpoints.
/// </summary>
public sealed class SignalingServerFixture : IAsyncLifetime
{
    /// <summary>
    /// The node process. It stays null until InitializeAsync starts it, and DisposeAsync checks for
    /// that.
    /// </summary>
    private Process? _server;
    /// <summary>
    /// HTTP client for the server's control endpoints. Its base address is Origin, so relative
    /// paths such as "emit" and "log" resolve against it.
    /// </summary>
    private HttpClient? _control;

    /// <summary>
    /// Set only after the server has printed "ready". Until then it is null, despite the
    /// non-nullable type.
    /// </summary>
    public Uri Origin { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        // The tests run from tests/SyroTro.Native.Tests/bin/<configuration>/<framework>/.
        var serverFolder = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "SignalingServer"));
        // Binding to port 0 lets the OS pick a free loopback port. The listener is stopped at once
        // so that node can bind the same number.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // server.js gets the port and "cert" as arguments. Standard output is redirected so the
        // ready line can be read, and standard error so it can be shown on failure.
        _server = Process.Start(new ProcessStartInfo("node", ["server.js", port.ToString(), "cert"])
        {
            WorkingDirectory = serverFolder,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        // WaitAsync throws TimeoutException if no line arrives within 20 seconds. If node exits
        // first, ReadLineAsync gives null, which then fails the "ready" check.
        var line = await _server.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(20));
        if (line != "ready")
            throw new InvalidOperationException("The signaling server did not start (run .ci/run first): " + await _server.StandardError.ReadToEndAsync());
        Origin = new Uri($"https://localhost:{port}/");
        _control = new HttpClient { BaseAddress = Origin };
    }

    public async Task DisposeAsync()
    {
        // If InitializeAsync failed before node started, only the control client is disposed and
        // the method returns early.
        _control?.Dispose();
        if (_server is null) return;
        // Kills the whole process tree, then waits for exit before releasing the process handle.
        _server.Kill(entireProcessTree: true);
        await _server.WaitForExitAsync();
        _server.Dispose();
    }

    public Task EmitAsync(string to, string name, params object?[] args) => PostAsync("emit", new { to, @event = name, args });

    /// <summary>
    /// Posts the same shape to "reply". Tests call it before the client sends name, and the
    /// acknowledgement then carries these args. With no args, the acknowledgement is empty.
    /// </summary>
    public Task ReplyAsync(string to, string name, params object?[] args) => PostAsync("reply", new { to, @event = name, args });

    /// <summary>
    /// Used to close a client's connection from the server side.
    /// </summary>
    public Task DropAsync(string to) => PostAsync("drop", new { to });

    /// <summary>
    /// EnsureSuccessStatusCode turns a non-2xx control response into HttpRequestException, which
    /// fails the test.
    /// </summary>
    private async Task PostAsync(string action, object body) => (await _control!.PostAsJsonAsync(action, body)).EnsureSuccessStatusCode();

    /// <summary>The arguments, as JSON, of the first time this client did name (connect, an event, disconnect).</summary>
    public async Task<string> WaitForAsync(string to, string name)
    {
        // Polls the log every 50 ms, up to 201 reads (about 10 seconds plus request time), because
        // client emits reach the server asynchronously.
        for (var tries = 0; ; tries++)
        {
            var log = await _control!.GetFromJsonAsync<JsonElement[]>("log?to=" + to);
            // FirstOrDefault on a JsonElement array gives default(JsonElement) when nothing
            // matches, and its ValueKind is Undefined: the "not yet" case. For a repeated event,
            // only the earliest entry's args are returned.
            var seen = log!.FirstOrDefault(entry => entry.GetProperty("event").GetString() == name);
            if (seen.ValueKind != JsonValueKind.Undefined) return seen.GetProperty("args").GetRawText();
            if (tries == 200) throw new TimeoutException($"The server saw no {name} from {to}.");
            await Task.Delay(50);
        }
    }
}

/// <summary>
/// xUnit makes a new instance for every test, so each test gets its own client and token while the
/// fixture's server is shared across the class.
/// </summary>
public sealed class SignalingClientTests(SignalingServerFixture server) : IClassFixture<SignalingServerFixture>, IAsyncLifetime
{
    // Each test is its own client to the server, told apart by this client token.
    private readonly string _token = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Disposed in DisposeAsync after every test.
    /// </summary>
    private readonly SyroTroSignalingClient _client = new();

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync() => await _client.DisposeAsync();

    /// <summary>
    /// Returns a task for the first value the subscribed handler delivers. TrySetResult ignores
    /// later raises, so only the first value counts. RunContinuationsAsynchronously keeps the
    /// awaiting test from resuming inline on the client's event thread. Call it before the action
    /// that raises the event; it gives up with TimeoutException after 10 seconds.
    /// </summary>
    private static Task<T> Next<T>(Action<Action<T>> subscribe)
    {
        var received = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        subscribe(value => received.TrySetResult(value));
        return received.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task ConnectSendsItsAuthAndLeaveAndDisconnectReachTheServer()
    {
        await _client.ConnectAsync(server.Origin, _token);

        Assert.True(_client.IsConnected);
        // The connect entry holds the handshake auth object: the token plus the fixed moderation
        // and silent-kick protocol names.
        Assert.Equal($$"""[{"clientToken":"{{_token}}","moderationProtocol":"device-v1","silentKickProtocol":"silent-kick-v1"}]""",
            await server.WaitForAsync(_token, "connect"));

        await _client.LeaveRoomAsync();
        Assert.Equal("[]", await server.WaitForAsync(_token, "room:leave"));
        await _client.DisconnectAsync();
        Assert.False(_client.IsConnected);
        // "client namespace disconnect" is the Socket.IO reason for a disconnect the client itself
        // started.
        Assert.Equal("""["client namespace disconnect"]""", await server.WaitForAsync(_token, "disconnect"));
    }

    [Fact]
    public async Task IdentityNamesTheOriginAndSkipsABlankToken()
    {
        // Subscribed before connecting, so an identity sent right after connect cannot be missed.
        var identity = Next<(Uri Origin, string Token)>(raise => _client.IdentityReceived += (origin, token) => raise((origin, token)));
        await _client.ConnectAsync(server.Origin, _token);

        // The blank token is sent first. Because Next keeps only the first raise, receiving
        // "identity-1" shows the blank one was never raised.
        await server.EmitAsync(_token, "session:identity", new { token = " " });
        await server.EmitAsync(_token, "session:identity", new { token = "identity-1" });

        Assert.Equal((server.Origin, "identity-1"), await identity);
    }

    [Fact]
    public async Task RoomListGoesStaleOnceTheServerDropsTheConnection()
    {
        // RoomsUpdated passes the list together with a predicate that says whether the list still
        // belongs to the live connection.
        var list = Next<(IReadOnlyList<RoomInfo> Rooms, Func<bool> IsCurrent)>(raise => _client.RoomsUpdated += (rooms, current) => raise((rooms, current)));
        // Only the "closed" status completes this wait; any other status is ignored.
        var closed = Next<string>(raise => _client.StatusChanged += status => { if (status == "Соединение с сервером закрыто") raise(status); });
        await _client.ConnectAsync(server.Origin, _token);

        // Cast to object so the array travels as one argument instead of being spread into params
        // args.
        await server.EmitAsync(_token, "room:list", (object)new[] { new { id = "r1", name = "Общая", topic = (string?)null, count = 3 } });
        var (rooms, isCurrent) = await list;
        Assert.Equal([new RoomInfo("r1", "Общая", null, 3)], rooms);
        Assert.True(isCurrent());

        await server.DropAsync(_token);
        await closed;
        // SocketIOClient does not reconnect a socket the server dropped, and the app makes a new
        // one instead, so the test connects the same socket again: the drop alone must keep the
        // old list stale.
        var socket = (SocketIO)typeof(SyroTroSignalingClient)
            .GetField("_socket", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(_client)!;
        // Waits until the socket itself reports disconnected before connecting it again.
        Assert.True(SpinWait.SpinUntil(() => !socket.Connected, TimeSpan.FromSeconds(10)));
        await socket.ConnectAsync();
        Assert.True(_client.IsConnected);
        // Connected again, yet the predicate captured before the drop now reports false.
        Assert.False(isCurrent());
    }

    [Fact]
    public async Task JoinSendsTheTrimmedRequestAndReturnsTheAcknowledgement()
    {
        await _client.ConnectAsync(server.Origin, _token);
        // Queued before the join, so the server has this acknowledgement ready when room:join
        // arrives.
        await server.ReplyAsync(_token, "room:join", new
        {
            ok = true,
            self = new { id = "me", name = "Аня", muted = true, camera = false, sharing = false },
            media = new { url = "wss://sfu.example", token = "media-token" },
        });

        // A blank room id, a blank name and a 33-character name all throw. Only the valid call
        // below reaches the server's log.
        await Assert.ThrowsAsync<ArgumentException>(() => _client.JoinRoomAsync(" ", "Аня"));
        await Assert.ThrowsAsync<ArgumentException>(() => _client.JoinRoomAsync("r1", "   "));
        await Assert.ThrowsAsync<ArgumentException>(() => _client.JoinRoomAsync("r1", new string('я', 33)));
        var response = await _client.JoinRoomAsync("r1", "  Аня  ");

        // The logged payload shows the name trimmed to "Аня", along with muted and the fixed
        // screen-audio and media-protocol fields.
        Assert.Equal("""[{"roomId":"r1","name":"Аня","muted":true,"screenAudioSupported":true,"mediaProtocol":"sfu-v1"}]""",
            await server.WaitForAsync(_token, "room:join"));
        Assert.True(response.Ok);
        Assert.Equal(new ParticipantInfo("me", "Аня", true, false, false), response.Self);
        Assert.Equal(("wss://sfu.example", "media-token"), (response.Media?.Url, response.Media?.Token));
    }

    [Fact]
    public async Task AnEmptyJoinAcknowledgementIsAFailedResponse()
    {
        await _client.ConnectAsync(server.Origin, _token);
        // [null] makes the acknowledgement carry one null argument. The client turns that into a
        // failed response with a message instead of throwing.
        await server.ReplyAsync(_token, "room:join", [null]);

        var response = await _client.JoinRoomAsync("r1", "Аня");

        Assert.Equal(new JoinRoomResponse(false, "Сервер вернул пустой ответ.", null, null), response);
    }

    [Fact]
    public async Task ChatIsSentTrimmedAndBlankMessagesAreNotRaised()
    {
        var message = Next<ChatMessage>(raise => _client.ChatReceived += raise);
        await _client.ConnectAsync(server.Origin, _token);

        // 501 characters is refused; the next call shows surrounding spaces trimmed before
        // sending.
        await Assert.ThrowsAsync<ArgumentException>(() => _client.SendChatAsync(new string('a', 501)));
        await _client.SendChatAsync("  привет  ");
        // The blank-text message goes first, so receiving m2 as the only raise shows m1 was
        // dropped.
        await server.EmitAsync(_token, "chat:message", new { id = "m1", name = "Борис", text = "  ", time = 1 });
        await server.EmitAsync(_token, "chat:message", new { id = "m2", name = "Борис", text = "здравствуй", time = 2 });

        Assert.Equal("""[{"text":"привет"}]""", await server.WaitForAsync(_token, "chat:send"));
        Assert.Equal(new ChatMessage("m2", "Борис", "здравствуй", 2), await message);
    }

    [Fact]
    public async Task PeerEventsAreRaisedAndOwnStateLeavesOutUnsetKeys()
    {
        var joined = Next<ParticipantInfo>(raise => _client.PeerJoined += raise);
        var changed = Next<ParticipantInfo>(raise => _client.PeerStateChanged += raise);
        var left = Next<string>(raise => _client.PeerLeft += raise);
        var poked = Next<string>(raise => _client.Poked += raise);
        await _client.ConnectAsync(server.Origin, _token);

        await server.EmitAsync(_token, "peer:joined", new { id = "p1", name = "Борис", muted = true, camera = false, sharing = false });
        await server.EmitAsync(_token, "peer:state", new { id = "p1", name = "Борис", muted = false, camera = true, sharing = true, screenAudio = true });
        // An empty peer id and, below, an empty poke name go first. Getting "p1" and "Борис" shows
        // the blank ones were not raised.
        await server.EmitAsync(_token, "peer:left", "");
        await server.EmitAsync(_token, "peer:left", "p1");
        await server.EmitAsync(_token, "peer:poked", new { name = "" });
        await server.EmitAsync(_token, "peer:poked", new { name = "Борис" });
        // Only muted and camera are given; the logged payload shows that sharing and screenAudio
        // are left out entirely, not sent as defaults.
        await _client.SendPeerStateAsync(muted: true, camera: false);

        Assert.Equal(new ParticipantInfo("p1", "Борис", true, false, false), await joined);
        Assert.Equal(new ParticipantInfo("p1", "Борис", false, true, true, true), await changed);
        Assert.Equal("p1", await left);
        Assert.Equal("Борис", await poked);
        Assert.Equal("""[{"muted":true,"camera":false}]""", await server.WaitForAsync(_token, "peer:state"));
    }

    [Fact]
    public async Task PokeAndCallMarkReturnTheServersAcknowledgements()
    {
        await _client.ConnectAsync(server.Origin, _token);
        await server.ReplyAsync(_token, "peer:poke", new { ok = true });
        await server.ReplyAsync(_token, "call:mark", new { ok = true, id = "mark-7", at = 42 });

        Assert.True(await _client.PokeAsync("p1"));
        // The object is sent unchanged as the call:mark payload; 31.5 round-trips as a JSON
        // number.
        var mark = await _client.MarkCallAsync(new { trackId = "TR_1", rttMs = 31.5 });

        Assert.Equal("""[{"to":"p1"}]""", await server.WaitForAsync(_token, "peer:poke"));
        Assert.Equal("""[{"trackId":"TR_1","rttMs":31.5}]""", await server.WaitForAsync(_token, "call:mark"));
        // With no error in the acknowledgement, the fourth field is null.
        Assert.Equal(new SyroTroSignalingClient.CallMarkResult(true, "mark-7", 42, null), mark);
    }

    [Fact]
    public async Task AMissingPokeAcknowledgementIsAFailedPoke()
    {
        await _client.ConnectAsync(server.Origin, _token);
        // No args means an empty acknowledgement. PokeAsync then returns false rather than
        // throwing.
        await server.ReplyAsync(_token, "peer:poke");

        Assert.False(await _client.PokeAsync("p1"));
    }

    [Fact]
    public async Task RemovalAndTransferAreRaised()
    {
        var removals = 0;
        var removedTwice = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Both room:removed and room:silent-removed raise RemovedFromRoom. Interlocked counts the
        // raises, which come from the client's thread, and completes the wait on the second.
        _client.RemovedFromRoom += () => { if (Interlocked.Increment(ref removals) == 2) removedTwice.TrySetResult(); };
        var transferred = Next<bool>(raise => _client.CallTransferred += () => raise(true));
        await _client.ConnectAsync(server.Origin, _token);

        await server.EmitAsync(_token, "room:removed");
        await server.EmitAsync(_token, "room:silent-removed");
        await server.EmitAsync(_token, "room:transferred");

        await removedTwice.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.True(await transferred);
    }

    [Fact]
    public async Task ARefusedHandshakeIsReportedWithTheServersMessage()
    {
        var error = Next<string>(raise => _client.ConnectionError += raise);

        // The server refuses the handshake for the "refused" token. The exception type is not
        // pinned, but ConnectionError must carry the server's message.
        await Assert.ThrowsAnyAsync<Exception>(() => _client.ConnectAsync(server.Origin, "refused"));

        Assert.Equal("Клиент отклонён сервером.", await error);
        Assert.False(_client.IsConnected);
    }

    [Theory]
    [InlineData("http://localhost/")]
    [InlineData("https://user@localhost/")]
    [InlineData("https://localhost/?room=1")]
    [InlineData("https://localhost/#room")]
    public async Task OnlyABareHttpsOriginIsAccepted(string origin)
    {
        // Rejected cases: an http scheme, user info, a query and a fragment. Each throws
        // ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => _client.ConnectAsync(new Uri(origin), _token));
    }

    [Fact]
    public async Task JoiningBeforeConnectingIsRefused()
    {
        // No ConnectAsync has happened, so joining throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _client.JoinRoomAsync("r1", "Аня"));
    }
}
