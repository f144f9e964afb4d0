using System;
using System.Windows;

namespace IXMEDEX;

public sealed partial class MainWindow : Window
{
    private sealed record PaletteItem(string Kind, string Title, string Detail, Action Run);
    /// <summary>
    /// IsGroupOpen tells whether the history group holding this row is expanded.
    /// </summary>
    private sealed record GroupChild(string Url, Func<bool> IsGroupOpen);
    /// <summary>
    /// Private keeps the tab's private flag so a reopened tab can keep it.
    /// </summary>
    private sealed record ClosedTab(string Url, string Title, bool Private);
}
