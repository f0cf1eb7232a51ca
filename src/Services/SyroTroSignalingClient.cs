/*
 * Wraps one Socket.IO connection to a SyroTro signaling server and turns its events into C#
 * events. ConnectAsync checks the origin, builds the handshake auth, registers every handler on a
 * new socket, stores it in _socket and only then connects. The request methods read _socket and
 * emit. Join, call mark and poke wait for the server's acknowledgement through a
 * TaskCompletionSource with a timeout. Several handlers compare _socket with their own socket, so
 * a replaced connection stops reporting status, errors and transfers. DisconnectAsync atomically
 * takes _socket and disposes it, and ConnectAsync calls it first, so a new connect replaces the
 * earlier socket.
 */
using System.Threading;
using System.Text.Json;
using SyroTro.Native.Models;
using SocketIOClient;

namespace SyroTro.Native.Services;

public sealed class SyroTroSignalingClient : IAsyncDisposable
{
    /// <summary>
    /// Property names are written in camelCase and read without regard to case, so the request and
    /// result records map to keys such as "ok" and "name".
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };
    /// <summary>
    /// Holds the current socket, or null before connecting and after DisconnectAsync. Handlers
    /// capture their own socket and compare it with this field by reference.
    /// </summary>
    private SocketIO? _socket;
    public bool IsConnected => _socket?.Connected == true;
    /// <summary>
    /// The second argument is a freshness check. It returns true only while the socket that
    /// delivered the list is still current and connected and has not disconnected since the list
    /// arrived.
    /// </summary>
    public event Action<IReadOnlyList<RoomInfo>, Func<bool>>? RoomsUpdated;
    public event Action<ChatMessage>? ChatReceived;
    public event Action<string>? Poked;
    public event Action<Uri, string>? IdentityReceived;
    public event Action<string>? StatusChanged;
    public event Action<string>? ConnectionError;
    public event Action? RemovedFromRoom;
    public event Action? CallTransferred;
    public event Action<ParticipantInfo>? PeerJoined;
    public event Action<string>? PeerLeft;
    public event Action<ParticipantInfo>? PeerStateChanged;

    public async Task ConnectAsync(Uri serverOrigin, string clientToken, string? accountToken = null, CancellationToken cancellationToken = default)
    {
        if (serverOrigin.Scheme != Uri.UriSchemeHttps
            || !string.IsNullOrEmpty(serverOrigin.UserInfo)
            || !string.IsNullOrEmpty(serverOrigin.Query)
            || !string.IsNullOrEmpty(serverOrigin.Fragment))
        {
            throw new ArgumentException("Нужен HTTPS-адрес SyroTro без логина, параметров и фрагмента.", nameof(serverOrigin));
        }
        // The previous socket is cleared before anything else, so its handlers no longer match
        // _socket and stay quiet for the rest of this connect.
        await DisconnectAsync();
        StatusChanged?.Invoke("Подключаемся к серверу…");
        var auth = new Dictionary<string, string>
        {
            ["clientToken"] = clientToken,
            ["moderationProtocol"] = "device-v1",
            ["silentKickProtocol"] = "silent-kick-v1",
        };
        // Only these three hosts on the default port get the account protocol, and they require an
        // account token. Any other origin, including one of these hosts on another port, connects
        // with the client token alone.
        if (serverOrigin.IsDefaultPort
            && serverOrigin.Host is "voice.example" or "web.voice.example"
                or "alt.voice.example")
        {
            if (string.IsNullOrEmpty(accountToken))
            {
                throw new InvalidOperationException("Войди в аккаунт SyroTro перед подключением.");
            }
            auth["nativeAccountProtocol"] = "account-v1";
            auth["accountToken"] = accountToken;
        }
        var options = new SocketIOOptions
        {
            Reconnection = true,
            ReconnectionAttempts = 5,
            ReconnectionDelayMax = 5_000,
            ConnectionTimeout = TimeSpan.FromSeconds(12),
            Auth = auth,
        };
        var socket = new SocketIO(serverOrigin, options, services => services.AddSystemTextJson(SerializerOptions));
        socket.On("session:identity", context =>
        {
            // The token is reported together with the origin it came from, and only when it is not
            // blank.
            var identity = context.GetValue<SessionIdentity>(0);
            if (!string.IsNullOrWhiteSpace(identity?.Token))
            {
                IdentityReceived?.Invoke(serverOrigin, identity.Token);
            }
            return Task.CompletedTask;
        });

        // This revision counter is local to one connection and is shared by the room-list closure
        // and the disconnect handler.
        int roomListRevision = 0;
        socket.On("room:list", context =>
        {
            // The revision is taken when the list arrives. If a list arrives at revision 0 and the
            // socket then drops, the counter becomes 1 and the freshness check returns false.
            var revision = Volatile.Read(ref roomListRevision);
            // A missing list payload is reported as an empty list rather than null.
            var rooms = context.GetValue<RoomInfo[]>(0) ?? Array.Empty<RoomInfo>();
            RoomsUpdated?.Invoke(rooms, () => ReferenceEquals(_socket, socket) && socket.Connected
                && revision == Volatile.Read(ref roomListRevision));
            return Task.CompletedTask;
        });
        socket.On("chat:message", context =>
        {
            var message = context.GetValue<ChatMessage>(0);
            if (message is not null && !string.IsNullOrWhiteSpace(message.Text))
            {
                ChatReceived?.Invoke(message);
            }
            return Task.CompletedTask;
        });
        socket.On("peer:joined", context =>
        {
            var participant = context.GetValue<ParticipantInfo>(0);
            if (participant is not null)
            {
                PeerJoined?.Invoke(participant);
            }
            return Task.CompletedTask;
        });
        socket.On("peer:left", context =>
        {
            var peerId = context.GetValue<string>(0);
            if (!string.IsNullOrWhiteSpace(peerId))
            {
                PeerLeft?.Invoke(peerId);
            }
            return Task.CompletedTask;
        });
        socket.On("peer:poked", context =>
        {
            var notice = context.GetValue<PokeNotice>(0);
            if (!string.IsNullOrWhiteSpace(notice?.Name))
            {
                Poked?.Invoke(notice.Name);
            }
            return Task.CompletedTask;
        });
        socket.On("peer:state", context =>
        {
            var participant = context.GetValue<ParticipantInfo>(0);
            if (participant is not null)
            {
                PeerStateChanged?.Invoke(participant);
            }
            return Task.CompletedTask;
        });
        // Both the silent and the ordinary removal events raise the same RemovedFromRoom event.
        socket.On("room:silent-removed", _ =>
        {
            RemovedFromRoom?.Invoke();
            return Task.CompletedTask;
        });
        socket.On("room:removed", _ =>
        {
            RemovedFromRoom?.Invoke();
            return Task.CompletedTask;
        });
        socket.On("room:transferred", _ =>
        {
            // A transfer is reported only by the socket that is still current.
            if (ReferenceEquals(_socket, socket))
            {
                CallTransferred?.Invoke();
            }
            return Task.CompletedTask;
        });
        // SocketIOClient reports a refused handshake through OnError rather than as an event, with
        // the server's message as text.
        socket.OnError += (_, message) =>
        {
            // A blank error text is replaced with a generic refusal message.
            if (ReferenceEquals(_socket, socket))
                ConnectionError?.Invoke(string.IsNullOrWhiteSpace(message) ? "Сервер отклонил подключение." : message);
        };
        socket.OnConnected += (_, _) =>
        {
            if (ReferenceEquals(_socket, socket)) StatusChanged?.Invoke("Подключено к серверу");
        };
        socket.OnDisconnected += (_, _) =>
        {
            // The increment runs before the ownership check, so even a superseded socket
            // invalidates freshness checks it has already handed out.
            Interlocked.Increment(ref roomListRevision);
            if (ReferenceEquals(_socket, socket))
            {
                StatusChanged?.Invoke("Соединение с сервером закрыто");
            }
        };
        // The socket is stored before connecting because the OnConnected handler reports status
        // only when _socket is this socket.
        _socket = socket;
        try
        {
            // If the connect fails or the token is cancelled, the catch disconnects and disposes
            // this socket, which leaves _socket null, and then rethrows.
            await socket.ConnectAsync().WaitAsync(cancellationToken);
        }
        catch
        {
            await DisconnectAsync();
            throw;
        }
    }

    public async Task<JoinRoomResponse> JoinRoomAsync(string roomId, string name, CancellationToken cancellationToken = default)
    {
        var socket = _socket ?? throw new InvalidOperationException("Сначала подключись к серверу.");
        if (!socket.Connected)
        {
            throw new InvalidOperationException("Соединение с сервером отсутствует.");
        }
        if (string.IsNullOrWhiteSpace(roomId))
        {
            throw new ArgumentException("Комната не выбрана.", nameof(roomId));
        }
        var cleanName = name.Trim();
        // The name is trimmed first, so "  Ann  " becomes "Ann" with length 3. A name that is
        // empty or longer than 32 characters after trimming throws.
        if (cleanName.Length is < 1 or > 32)
        {
            throw new ArgumentException("Имя должно содержать от 1 до 32 символов.", nameof(name));
        }

        // RunContinuationsAsynchronously keeps the awaiting caller's code from running inside the
        // socket's acknowledgement callback.
        var completion = new TaskCompletionSource<JoinRoomResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
        var request = new JoinRoomRequest(roomId, cleanName, true, true, "sfu-v1");
        await socket.EmitAsync("room:join", [request], context =>
        {
            // An acknowledgement that is missing or has the wrong shape becomes a failed response
            // with a message instead of an exception.
            var response = ReadAck<JoinRoomResponse>(context) ?? new JoinRoomResponse(false, "Сервер вернул пустой ответ.", null, null, null);
            completion.TrySetResult(response);
            return Task.CompletedTask;
        });
        // If no acknowledgement arrives within 15 seconds, WaitAsync throws TimeoutException. A
        // late acknowledgement then only calls TrySetResult on a task no one awaits.
        return await completion.Task.WaitAsync(TimeSpan.FromSeconds(15), cancellationToken);
    }

    public Task SendChatAsync(string text)
    {
        var socket = _socket ?? throw new InvalidOperationException("Сначала подключись к серверу.");
        if (!socket.Connected)
        {
            throw new InvalidOperationException("Соединение с сервером отсутствует.");
        }
        var cleanText = text.Trim();
        // The text is trimmed first and must then be 1 to 500 characters long.
        if (cleanText.Length is < 1 or > 500)
        {
            throw new ArgumentException("Сообщение должно содержать от 1 до 500 символов.", nameof(text));
        }
        return socket.EmitAsync("chat:send", [new { text = cleanText }]);
    }

    /// <summary>
    /// The measurements object is sent as given. The result is the parsed acknowledgement, or a
    /// failure with At set to 0, and the wait times out after 6 seconds with no cancellation.
    /// </summary>
    internal async Task<CallMarkResult> MarkCallAsync(object measurements)
    {
        var socket = _socket ?? throw new InvalidOperationException("Сначала подключись к серверу.");
        var completion = new TaskCompletionSource<CallMarkResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        await socket.EmitAsync("call:mark", [measurements], context =>
        {
            completion.TrySetResult(
                ReadAck<CallMarkResult>(context) ?? new CallMarkResult(false, null, 0, "Сервер не подтвердил метку."));
            return Task.CompletedTask;
        });
        return await completion.Task.WaitAsync(TimeSpan.FromSeconds(6));
    }

    public async Task<bool> PokeAsync(string participantId)
    {
        var socket = _socket ?? throw new InvalidOperationException("Сначала подключись к серверу.");
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        await socket.EmitAsync("peer:poke", [new { to = participantId }], context =>
        {
            // The result is true only when the acknowledgement parses with Ok set to true. A
            // missing or malformed acknowledgement gives false, and no acknowledgement within 5
            // seconds throws TimeoutException.
            completion.TrySetResult(ReadAck<PokeResult>(context)?.Ok ?? false);
            return Task.CompletedTask;
        });
        return await completion.Task.WaitAsync(TimeSpan.FromSeconds(5));
    }

    public Task SendPeerStateAsync(bool muted, bool? camera = null, bool? sharing = null, bool? screenAudio = null)
    {
        var socket = _socket ?? throw new InvalidOperationException("Сначала подключись к серверу.");
        // Muted is always sent. Each optional flag is added only when given, so flags that are not
        // passed are absent from the payload.
        var state = new Dictionary<string, bool> { ["muted"] = muted };
        if (camera is not null)
        {
            state["camera"] = camera.Value;
        }
        if (sharing is not null)
        {
            state["sharing"] = sharing.Value;
        }
        if (screenAudio is not null)
        {
            state["screenAudio"] = screenAudio.Value;
        }
        return socket.EmitAsync("peer:state", [state]);
    }

    /// <summary>
    /// Выход из комнаты без закрытия соединения с сервером.
    /// </summary>
    public Task LeaveRoomAsync() => _socket?.Connected == true
        ? _socket.EmitAsync("room:leave")
        : Task.CompletedTask;

    public async Task DisconnectAsync()
    {
        // Because Exchange takes the socket atomically, only one of several concurrent calls gets
        // it, and the others return at once.
        var socket = Interlocked.Exchange(ref _socket, null);
        if (socket is null)
        {
            return;
        }
        try
        {
            if (socket.Connected)
            {
                await socket.DisconnectAsync();
            }
        }
        finally
        {
            // Dispose runs in finally, so the socket is released even if DisconnectAsync throws.
            socket.Dispose();
        }
    }

    /// <summary>
    /// DisposeAsync only delegates to DisconnectAsync, so it can be called repeatedly and also
    /// after an explicit disconnect.
    /// </summary>
    public async ValueTask DisposeAsync() => await DisconnectAsync();

    // An acknowledgement without arguments has no index 0, for which SocketIOClient throws, and one
    // of another shape fails to parse: both read as no answer.
    private static T? ReadAck<T>(SocketIOClient.Common.Messages.IDataMessage ack) where T : class
    {
        try { return ack.GetValue<T>(0); }
        catch (Exception exception) when (exception is ArgumentOutOfRangeException or JsonException) { return null; }
    }

    /// <summary>
    /// These records give the shapes of the poke acknowledgement, the call-mark acknowledgement and
    /// the incoming poke notice.
    /// </summary>
    private sealed record PokeResult(bool Ok);
    internal sealed record CallMarkResult(bool Ok, string? Id, long At, string? Error);
    private sealed record PokeNotice(string Name);
}
