using System.Buffers.Binary;
using System.Text.Json;

namespace UwVCmp.Core;

/// <summary>DB 差分1件</summary>
public sealed record TableChange(string Kind, string[] Keys, string Column, string Old, string New);
