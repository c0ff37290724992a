namespace UwVCmp.Core;

/// <summary>一組分の差分本文。旧と新の開始行・行数と、出す行の列</summary>
public sealed record TextHunk(
  long OldStart, long OldCount, long NewStart, long NewCount, List<(char Kind, string Text)> Lines);
