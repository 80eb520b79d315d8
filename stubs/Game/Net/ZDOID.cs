// Stand-in for Valheim's ZDOID: the id of a world object (ZDO), the session id of the peer that
// created it and a running number. ZDOID.None is the empty id.
using System;

public partial struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    /// <summary>Session id of the peer that created the object.</summary>
    public long UserID { get; }

    /// <summary>Running number within that peer's session.</summary>
    public uint ID { get; }

    public bool IsNone() => UserID == 0L && ID == 0u;

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ ((int)ID * 486187739);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}
