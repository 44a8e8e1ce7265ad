/*
 * Declares a Permissions flag set plus Priority, Level and Status enums.
 */
using System;

namespace App.Core;

/// <summary>
/// Each named Permissions value is a single bit, so Owner | Group gives 3.
/// </summary>
[Flags]
public enum Permissions : int { None=0, Owner=1, Group=2, GroupWrite=4, Other=8, OtherWrite=16, Special=32, SpecialAlt=64, Reserved=4096, ReservedAlt=8192, Locked=16384, LockedAlt=32768 }

public enum Priority : int { Low=0, LowAlt=1, Normal=2, High=3 }

public enum Level : int { Zero=0, One=1, Two=2, Three=3, Four=4, Five=5 }

public enum Status : int { Idle=0, IdleAlt=1, Running=2, Paused=3, Done=4, Failed=5 }
