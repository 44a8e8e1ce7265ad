/*
 * Declares int enums for record kinds, phases, options and modes.
 */
namespace Ext4;

/// <summary>
/// MediumAlt and Large both equal 64, and Standard aliases Tiny.
/// </summary>
public enum RecordKind : int { Tiny=16, Small=32, Medium=48, MediumAlt=64, Large=64, LargeAlt=80, Huge=96, HugeAlt=112, Max=128, MaxAlt=144, Bulk=160, BulkAlt=176, Page=192, PageAlt=208, Block=224, BlockAlt=240, Chunk=256, Standard=Tiny }

public enum Phase : int { Start=0, Load=1, Parse=2, Validate=3, Finish=4 }

/// <summary>
/// Compressed aliases Enabled, so both equal 1.
/// </summary>
public enum Option : int { Enabled=1, Extended=16384, Verbose=32768, Compressed=Enabled }

public enum Mode : int { Off=0, Fast=1, Full=2 }
