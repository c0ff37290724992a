/*
 * Holds one row of a diff table: its position, a taken flag and the cell texts.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using UwDiff.Core;

namespace UwDiff.App.Views;
/// <summary>差分の表の一行</summary>
public sealed class DiffRow
{
    public int Index;
    public bool Taken;
    public string[] Cells = [];
}
