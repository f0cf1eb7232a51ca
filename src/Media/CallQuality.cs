/*
 * Turns one WebRTC stats report into the call-quality figures. Inbound audio streams supply jitter
 * and packet counts. The transport's selected candidate pair leads to the local and remote
 * candidates that describe the route. Each value stays null when the report lacks the field it
 * needs.
 */
using LiveKit.Proto;

namespace SyroTro.Native.Media;

/// <summary>
/// One measurement from WebRTC stats: round trip time, receive jitter,
/// packet loss and an aggregate candidate route.
/// </summary>
internal sealed record CallQuality(double? RoundTripMs, double? JitterMs,
    double? LossPercent, string Route)
{
    public static CallQuality Read(IEnumerable<RtcStats> report)
    {
        // Materialised once because the report is scanned several times below.
        var stats = report.ToArray();
        var inbound = stats.Select(stat => stat.InboundRtp)
            .Where(stat => stat?.Stream?.Kind == "audio")
            .Select(stat => stat.Received).OfType<ReceivedRtpStreamStats>().ToArray();
        double received = inbound.Where(stat => stat.HasPacketsReceived)
            .Sum(stat => (double)stat.PacketsReceived);
        // Negative loss counts are clamped to zero before summing.
        double lost = inbound.Where(stat => stat.HasPacketsLost)
            .Sum(stat => (double)Math.Max(0L, stat.PacketsLost));
        var selected = stats.Select(stat => stat.Transport?.Transport_?.SelectedCandidatePairId)
            .OfType<string>().ToHashSet();
        var pair = stats.Select(stat => stat.CandidatePair)
            .FirstOrDefault(candidate => candidate != null && selected.Contains(candidate.Rtc.Id))?.CandidatePair_;
        var local = stats.Select(stat => stat.LocalCandidate)
            .FirstOrDefault(candidate => candidate != null && candidate.Rtc.Id == pair?.LocalCandidateId)?.Candidate;
        var remote = stats.Select(stat => stat.RemoteCandidate)
            .FirstOrDefault(candidate => candidate != null && candidate.Rtc.Id == pair?.RemoteCandidateId)?.Candidate;
        string? protocol = local?.Protocol.ToUpperInvariant();
        // A relay candidate on either end yields the TURN text, and otherwise the direct text,
        // with the local protocol appended after the separator. A missing local or remote
        // candidate gives the fixed placeholder.
        string route = local == null || remote == null ? "Маршрут пока неизвестен"
            : (local.CandidateType == IceCandidateType.IcetypeRelay ||
               remote.CandidateType == IceCandidateType.IcetypeRelay ? "Через TURN" : "Напрямую до LiveKit")
              + (string.IsNullOrEmpty(protocol) ? "" : " · " + protocol);
        // Round trip time is converted from seconds to ms. Jitter is the largest value across
        // audio streams, or null if none report it. Loss is lost * 100 / (received + lost), so 990
        // received and 10 lost give 1%.
        return new(
            pair?.HasCurrentRoundTripTime == true ? pair.CurrentRoundTripTime * 1000 : null,
            inbound.Where(stat => stat.HasJitter).Max(stat => (double?)(stat.Jitter * 1000)),
            received + lost > 0 && inbound.Any(stat => stat.HasPacketsLost) ?
                lost * 100 / (received + lost) : null,
            route);
    }
}
