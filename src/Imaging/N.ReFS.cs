/*
 * Declares a Stage enum and the Batch and Range structs, which hold offsets and start/end spans.
 */
using System.Collections.Generic;

namespace Imaging;

public enum Stage : int { Begin=0, End=1 }

public struct Batch { public long Offset; public List<Range> Items; public bool IsComplete; }

public struct Range { public bool IsOpen; public long Start; public long End; }
