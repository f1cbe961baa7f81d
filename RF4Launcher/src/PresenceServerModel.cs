/// <summary>
/// Property bags for presence data, with lowercase names kept as given. PresenceState and
/// PresenceRequest share the instance, seq, scene, action, avatar, bones and leave fields, and
/// PresenceState also holds a boat. PresenceReply returns arrays of PresencePlayer and
/// PresenceBoatPeer, each carrying a uid, plus a scene and an optional map_count. No type validates
/// array lengths or checks for null.
/// </summary>
internal sealed class PresenceBone
{
    public string name { get; set; }
    public float[] p { get; set; }
    public float[] q { get; set; }
}
internal sealed class PresenceBoat
{
    public string model { get; set; }
    public float[] p { get; set; }
    public float[] q { get; set; }
}
internal sealed class PresenceState
{
    public PresenceBoat boat { get; set; }
    public string instance { get; set; }
    public long seq { get; set; }
    public string scene { get; set; }
    public float[] p { get; set; }
    public float[] q { get; set; }
    public string action { get; set; }
    public int avatar { get; set; }
    public PresenceBone[] bones { get; set; }
    /// <summary>
    /// Defaults to false when not set.
    /// </summary>
    public bool leave { get; set; }
}
internal sealed class PresenceRequest
{
    public string instance { get; set; }
    public long seq { get; set; }
    public string scene { get; set; }
    public float[] p { get; set; }
    public float[] q { get; set; }
    public string action { get; set; }
    public int avatar { get; set; }
    public PresenceBone[] bones { get; set; }
    public bool leave { get; set; }
}
internal sealed class PresencePlayer
{
    /// <summary>
    /// Unsigned and 64-bit, so it cannot be negative.
    /// </summary>
    public ulong version { get; set; }
    public PresenceBoat boat { get; set; }
    public long uid { get; set; }
    public string name { get; set; }
    public string scene { get; set; }
    public float[] p { get; set; }
    public float[] q { get; set; }
    public PresenceBone[] bones { get; set; }
    public string action { get; set; }
    public int avatar { get; set; }
}
internal sealed class PresenceBoatPeer
{
    public long uid { get; set; }
    public string model { get; set; }
    public float[] p { get; set; }
    public float[] q { get; set; }
}
internal sealed class PresenceReply
{
    public PresenceBoatPeer[] boats { get; set; }
    public long uid { get; set; }
    public PresencePlayer[] players { get; set; }
    public string scene { get; set; }
    /// <summary>
    /// Nullable, so an absent count stays distinct from zero.
    /// </summary>
    public int? map_count { get; set; }
}
