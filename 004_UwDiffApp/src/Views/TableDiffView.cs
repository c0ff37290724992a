/*
 * The table view of a key-column or order-independent result (placeholder until issue 9).
 */
using Avalonia.Controls;
using UwDiff.Core;

namespace UwDiff.App.Views;

public sealed class TableDiffView : DockPanel, IResultView
{
    public TableDiffView(ResultPackage pkg, Action<string, bool> status) => throw new NotImplementedException("issue 9");

    public void Release()
    {
    }
}
