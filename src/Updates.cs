/*
 * Two plain data holders with no behavior: one for a release's version, download address and
 * expected hash, and one pairing a target and a candidate with their hashes, a process id, a
 * process start value and a version string.
 */
using System;

namespace KalendarzOutlook {
/// <summary>Update metadata: release version, download address and expected hash.</summary>
internal sealed class UpdateRelease {
    public Version Version;
    public Uri Download;
    public string Hash;
}

internal sealed class UpdatePlan {
    public string Target { get; set; }
    public string Candidate { get; set; }
    public string OriginalHash { get; set; }
    public string NewHash { get; set; }
    public int ProcessId { get; set; }
    public long ProcessStarted { get; set; }
    public string Version { get; set; }
}
}
