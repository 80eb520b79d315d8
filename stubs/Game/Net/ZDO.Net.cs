// Stand-in for Valheim's ZDO, its network half: a ZDO's state packed for a peer and applied from one.
// The state is the world file's form (ZDO.Save / ZDO.Load), plus the owner and the revisions.
using System.IO;

public partial class ZDO
{
    /// <summary>Packs the ZDO's state (the world file's form, as bytes) for a peer.</summary>
    public void Serialize(ZPackage pkg)
    {
        using (var stream = new MemoryStream())
        {
            using (var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, true)) Save(writer);
            pkg.Write(stream.ToArray());
        }
    }

    /// <summary>A ZDO made from bytes a peer sent.</summary>
    internal static ZDO NetCreate(byte[] data)
    {
        using (var reader = new BinaryReader(new MemoryStream(data), System.Text.Encoding.UTF8)) return Load(reader);
    }

    /// <summary>Takes over the state a peer sent (position, rotation, prefab, values, data revision).</summary>
    internal void NetApply(byte[] data)
    {
        ZDO from = NetCreate(data);
        m_prefab = from.m_prefab;
        m_rotation = from.m_rotation;
        m_floats = from.m_floats;
        m_ints = from.m_ints;
        m_longs = from.m_longs;
        m_strings = from.m_strings;
        SetPosition(from.m_position);
        m_dataRevision = from.m_dataRevision;
    }

    /// <summary>Takes over the owner a peer sent, with its revision.</summary>
    internal void NetSetOwner(long owner, uint ownerRevision)
    {
        m_owner = owner;
        m_ownerRevision = ownerRevision;
    }
}
