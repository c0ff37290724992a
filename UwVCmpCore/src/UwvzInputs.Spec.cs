/*
 * Tells .uwvz specs from other inputs.
 */
namespace UwVCmp.Core;

public static partial class UwvzInputs
{
	/// <summary>Whether spec names .uwvz content: a pinned entry, an existing a.uwvz, or a.uwvz!entry.</summary>
	public static bool IsUwvz(string spec) => Split(spec) is not null;
}
