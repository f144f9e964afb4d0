using System;
using System.Windows;

namespace IXMEDEX;

public sealed partial class MainWindow : Window
{
    private sealed record PaletteItem(string Kind, string Title, string Detail, Action Run);
    /// <summary>
    /// Open returns a bool; what the result means is decided by its callers.
    /// </summary>
    private sealed record GroupChild(string Url, Func<bool> Open);
    /// <summary>
    /// Private keeps the tab's private flag so a reopened tab can keep it.
    /// </summary>
    private sealed record ClosedTab(string Url, string Title, bool Private);
}
