namespace App.Dialogs;

/// <summary>
/// Members take consecutive byte values from zero in the order written.
/// </summary>
public enum Kind : byte { Zero, ZeroAlt, One, OneAlt, Two, TwoAlt, Three, ThreeAlt, Four }

internal struct Extent { public long Start; public long Length; public long PhysicalBlock { get => Start; set => Start = value; } }

internal struct Header { public long Offset; public bool IsCompressed; public ulong Size; public ulong Checksum; }

/// <summary>
/// Each member is one byte, so a value read from disk can be cast straight to Tag.
/// </summary>
public enum Tag : byte {
    First=1, FirstAlt=12, Second=13,
    SecondAlt=84, Third=96, ThirdAlt=108,
    Fourth=128, FourthAlt=132, Fifth=144, FifthAlt=156,
    Sixth=168, SixthAlt=169, Seventh=176, SeventhAlt=178, Eighth=180, EighthAlt=182, Ninth=184,
    NinthAlt=192, Tenth=198, TenthAlt=199, Eleventh=200, EleventhAlt=204,
    Twelfth=216, TwelfthAlt=228
}

/// <summary>
/// ItemKind uses the APFS item type codes from ObriRa.FileSystem.Apfs.
/// </summary>
internal struct Entry {
    public ulong Id;
    public ulong Size;
    public string Name;
    public ObriRa.FileSystem.Apfs.ItemType ItemKind;
    public ulong ParentId;
    // The names under which the APFS scanner sets and reads Id and ItemKind.
    public ulong FileId { get => Id; set => Id = value; }
    public ObriRa.FileSystem.Apfs.ItemType Kind { get => ItemKind; set => ItemKind = value; }
}
