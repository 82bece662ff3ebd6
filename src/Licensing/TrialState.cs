using System;

namespace Talvotia.Core.Licensing;

/// <summary>
/// Trial start and last-seen timestamps (UTC).
/// </summary>
internal readonly record struct TrialState(
    DateTime TrialStartUtc,
    DateTime LastSeenUtc);
