/*
 * Immutable progress snapshot: Status and Downloaded are always set, while the nullable totals,
 * speed, ETA and fragment counts may be absent.
 */
using System.Text.Json;

namespace IxdeTro.Core.Video;

public sealed record YtDlpProgress(
    string Status,
    long Downloaded,
    long? Total,
    long? TotalEstimate,
    double? Speed,
    double? Eta,
    int? FragmentIndex,
    int? FragmentCount);
