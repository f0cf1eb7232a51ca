/*
 * Checks the LiveKit media engine up to the point where it would open audio devices. Each test
 * builds its own engine, and xUnit disposes it through IAsyncLifetime. The tests cover four
 * things: how ConnectAsync refuses addresses, the volumes it keeps per participant, the video-mark
 * lookup for tracks it cannot measure, and how CallQuality.Read folds raw RTC stats into round
 * trip, jitter, loss and a route text.
 */
using LiveKit.Proto;
using SyroTro.Native.Media;
using SyroTro.Native.Models;
using Xunit;

namespace SyroTro.Native.Tests;

/// <summary>
/// The media engine over the LiveKit stand-in. Joining opens winmm devices, which Linux lacks, so
/// these tests stop at what comes before that.
/// </summary>
public sealed class MediaEngineTests : IAsyncLifetime
{
    /// <summary>
    /// What ReadVideoMarkAsync returns when it has neither a track id nor a measurement.
    /// </summary>
    private static readonly (string?, double?) NoMark = (null, null);
    private readonly LiveKitNativeMediaEngine _engine = new();

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync() => await _engine.DisposeAsync();

    /// <summary>
    /// Cases: plain ws, a wss address carrying user info, and a bare host with no scheme.
    /// </summary>
    [Theory]
    [InlineData("ws://sfu.example")]
    [InlineData("wss://user@sfu.example")]
    [InlineData("sfu.example")]
    public async Task ConnectRefusesAnAddressOtherThanWssBeforeOpeningAnything(string? url)
    {
        var statuses = new List<string>();
        // Any status event would mean the engine started connecting before it checked the address.
        _engine.StatusChanged += statuses.Add;

        await Assert.ThrowsAsync<InvalidOperationException>(() => _engine.ConnectAsync(new SfuJoinInfo(url, "token", null)));

        Assert.Empty(statuses);
    }

    [Fact]
    public void VolumesAreKeptPerNameAndKindWithinTheirBounds()
    {
        // A name that was never set reads as full volume for both kinds.
        Assert.Equal((1f, 1f), (_engine.GetParticipantVolume("Аня"), _engine.GetScreenAudioVolume("Аня")));

        _engine.SetParticipantVolume("Аня", 3f);
        _engine.SetScreenAudioVolume("аня", 3f);
        _engine.SetParticipantVolume("Борис", -1f);
        _engine.SetScreenAudioVolume("Борис", 0.4f);

        // "АНЯ" reads what was set for "Аня", so participant names match without regard to case; 3
        // comes back as 2 and -1 as 0, the bounds of the participant volume. The screen value set
        // for "аня" to 3 reads as 1 for "Аня".
        Assert.Equal((2f, 1f), (_engine.GetParticipantVolume("АНЯ"), _engine.GetScreenAudioVolume("Аня")));
        Assert.Equal((0f, 0.4f), (_engine.GetParticipantVolume("Борис"), _engine.GetScreenAudioVolume("Борис")));
    }

    [Fact]
    public async Task VideoMarkNamesOnlyTheTracksItCanMeasure()
    {
        Assert.Equal(NoMark, await _engine.ReadVideoMarkAsync("local-camera"));
        Assert.Equal(NoMark, await _engine.ReadVideoMarkAsync(null!));
        // Nothing is shared, so the local screen has no track id yet.
        Assert.Equal(NoMark, await _engine.ReadVideoMarkAsync("local-screen"));
        // An id that names no local track is echoed back, but with no measurement because no such
        // track exists.
        Assert.Equal(("TR_unknown", (double?)null), await _engine.ReadVideoMarkAsync("TR_unknown"));
    }

    /// <summary>
    /// The route text appears when either candidate is a relay and takes the local candidate's
    /// protocol: the remote one is always "udp", yet the second case reads TCP. With no relay the
    /// route is direct.
    /// </summary>
    [Theory]
    [InlineData(IceCandidateType.IcetypeUnknown, IceCandidateType.IcetypeRelay, "udp", "Через TURN · UDP")]
    [InlineData(IceCandidateType.IcetypeRelay, IceCandidateType.IcetypeUnknown, "tcp", "Через TURN · TCP")]
    [InlineData(IceCandidateType.IcetypeUnknown, IceCandidateType.IcetypeUnknown, "", "Напрямую до LiveKit")]
    public void QualitySumsAudioStreamsAndReadsTheSelectedPair(IceCandidateType local, IceCandidateType remote, string protocol, string route)
    {
        // Worked numbers: round trip comes only from p2, the pair named by the transport, so
        // 0.0625 s becomes 62.5 ms and p1's 0.5 is ignored. Jitter is the larger audio value,
        // 0.015625 s, which is 15.625 ms. Loss is 2: 10 + 10 + 0 = 20 lost over 480 + 480 + 20 =
        // 980 received, and 20 of 1000 is 2. The video stream's 500 losses are not counted.
        var quality = CallQuality.Read(
        [
            Inbound("audio", 480, 10, 0.0078125),
            Inbound("audio", 480, 10, 0.015625),
            // A negative loss counter counts as none, and video streams are left out.
            Inbound("audio", 20, -3, null),
            Inbound("video", 0, 500, 0.5),
            new() { Transport = new() { Transport_ = new() { SelectedCandidatePairId = "p2" } } },
            Pair("p1", 0.5),
            Pair("p2", 0.0625),
            Candidate("l-p2", protocol, local, isLocal: true),
            Candidate("r-p2", "udp", remote, isLocal: false),
        ]);

        Assert.Equal(new CallQuality(62.5, 15.625, 2, route), quality);
    }

    [Fact]
    public void QualityWithoutLossCountersOrASelectedPairIsUnknown()
    {
        // There is no transport entry, so p1 is never read even though it exists. No loss counter
        // and no jitter leave those values null as well.
        var quality = CallQuality.Read(
        [
            Inbound("audio", 500, null, null),
            Pair("p1", 0.0625),
            Candidate("l-p1", "udp", IceCandidateType.IcetypeUnknown, isLocal: true),
            Candidate("r-p1", "udp", IceCandidateType.IcetypeUnknown, isLocal: false),
        ]);

        Assert.Equal(new CallQuality(null, null, null, "Маршрут пока неизвестен"), quality);
    }

    /// <summary>
    /// Builds an inbound RTP entry. A null loss or jitter leaves that counter unset, which is how a
    /// stream that never reported it is shown.
    /// </summary>
    private static RtcStats Inbound(string kind, ulong received, long? lost, double? jitter)
    {
        var counters = new ReceivedRtpStreamStats { PacketsReceived = received };
        if (lost is not null) counters.PacketsLost = lost.Value;
        if (jitter is not null) counters.Jitter = jitter.Value;
        return new() { InboundRtp = new() { Stream = new() { Kind = kind }, Received = counters } };
    }

    /// <summary>
    /// Names the pair's candidates "l-" and "r-" plus the pair id, which is how the Candidate
    /// helper's ids are tied to a pair.
    /// </summary>
    private static RtcStats Pair(string id, double roundTrip) => new()
    {
        CandidatePair = new()
        {
            Rtc = new() { Id = id },
            CandidatePair_ = new() { LocalCandidateId = "l-" + id, RemoteCandidateId = "r-" + id, CurrentRoundTripTime = roundTrip },
        },
    };

    /// <summary>
    /// The same CandidateEntry fills either the local or the remote slot of RtcStats, depending on
    /// isLocal.
    /// </summary>
    private static RtcStats Candidate(string id, string protocol, IceCandidateType type, bool isLocal)
    {
        var entry = new CandidateEntry { Rtc = new() { Id = id }, Candidate = new() { Protocol = protocol, CandidateType = type } };
        return isLocal ? new() { LocalCandidate = entry } : new() { RemoteCandidate = entry };
    }
}
