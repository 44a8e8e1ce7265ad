/*
 * Declares Variant and Channel enums and the Span2 struct, a span with start, end, count, length
 * and validity.
 */
namespace Imaging;

/// <summary>
/// Unknown, Image2 and Text2 alias Zero, ZeroAlt and Two.
/// </summary>
public enum Variant : int { Zero=0, ZeroAlt=1, One=2, OneAlt=3, Two=4, TwoAlt=5, Unknown=Zero, Image2=ZeroAlt, Text2=Two }

public enum Channel : int { Zero=0, ZeroAlt=1, One=2, OneAlt=3, Two=4, TwoAlt=5, Three=6, ThreeAlt=7, Four=8, FourAlt=9, Five=10, FiveAlt=11, Six=12, SixAlt=13, Seven=14, SevenAlt=15, Eight=16, EightAlt=17 }

/// <summary>
/// AllocatedSize returns Length, and IsGang returns IsValid.
/// </summary>
public struct Span2 { public long Start; public int Count; public int Length; public long End; public bool IsValid; public int AllocatedSize => Length; public bool IsGang => IsValid; }
