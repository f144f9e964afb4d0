/*
 * Builds a WPF panel for one WebView2 download and keeps it in step with the operation. The
 * constructor lays out the name, bar, status text and buttons, subscribes Update to byte-count and
 * state changes, then calls it once so the first frame is right. Update rereads the operation each
 * time, and on completion swaps Cancel for Open.
 */
using System.Diagnostics;
using System.IO;

using Microsoft.Web.WebView2.Core;

using WpfButton = System.Windows.Controls.Button;
using WpfStackPanel = System.Windows.Controls.StackPanel;
using WpfStyle = System.Windows.Style;
using WpfTextBlock = System.Windows.Controls.TextBlock;
using WpfThickness = System.Windows.Thickness;

namespace IXMEDEX;

/// <summary>
/// One download as the browser shows it: the file name, a progress bar, the
/// byte count, and cancel/open/show-in-folder controls.
/// </summary>
public sealed class DownloadItem : WpfStackPanel
{
	public bool InProgress => _op.State == CoreWebView2DownloadState.InProgress;
	public event Action? Updated;

	private readonly CoreWebView2DownloadOperation _op;
	private readonly System.Windows.Controls.ProgressBar _bar;
	private readonly WpfTextBlock _status;
	private readonly WpfButton _cancel;
	private readonly WpfButton _open;

	public DownloadItem(CoreWebView2DownloadOperation op, string path, WpfStyle buttonStyle)
	{
		_op = op;
		Margin = new WpfThickness(8);
		// Maximum is 1, so Value holds the received fraction rather than a byte count.
		_bar = new System.Windows.Controls.ProgressBar { Height = 4, Maximum = 1, Margin = new WpfThickness(0, 4, 0, 4) };
		_status = new WpfTextBlock { FontSize = 11, Opacity = 0.7 };
		_cancel = new WpfButton { Content = L.T("Cancelar"), Style = buttonStyle };
		_open = new WpfButton { Content = L.T("Abrir"), Style = buttonStyle, Visibility = System.Windows.Visibility.Collapsed };
		var show = new WpfButton { Content = L.T("Mostrar na pasta"), Style = buttonStyle };

		Children.Add(new WpfTextBlock { Text = Path.GetFileName(path), FontWeight = System.Windows.FontWeights.SemiBold, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis });
		Children.Add(_bar);
		Children.Add(_status);
		Children.Add(new WpfStackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Children = { _open, show, _cancel } });

		_cancel.Click += (_, _) => op.Cancel();
		_open.Click += (_, _) => Run(() => Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }));
		// The /select switch opens the containing folder with the file highlighted, and the quotes
		// keep paths with spaces whole.
		show.Click += (_, _) => Run(() => Process.Start("explorer.exe", $"/select,\"{path}\""));

		op.BytesReceivedChanged += (_, _) => Update();
		op.StateChanged += (_, _) => Update();
		Update();
	}

	private static void Run(Action a)
	{
		// An exception from starting a process is shown in a dialog and does not leave the click
		// handler.
		try { a(); }
		catch (Exception ex) { Dialog.Show("IXMEDEX", ex.Message); }
	}

	/// <summary>
	/// 1048576 is 2^20, so 5242880 bytes reads "5.0 MB".
	/// </summary>
	private static string Mb(long b) => $"{b / 1048576.0:0.0} MB";

	private void Update()
	{
		long received = _op.BytesReceived;
		long? total = _op.TotalBytesToReceive is { } t ? (long)t : null;
		// The bar animates without a value only while running with an unknown or zero size.
		_bar.IsIndeterminate = total is null or 0 && InProgress;
		// A null total compares false, so the bar keeps its value; 2 of 8 MB gives 0.25.
		if (total > 0) _bar.Value = (double)received / total.Value;

		switch (_op.State)
		{
			case CoreWebView2DownloadState.InProgress:
				_status.Text = total > 0 ? L.T("{0} de {1}", Mb(received), Mb(total.Value)) : Mb(received);
				break;
			case CoreWebView2DownloadState.Completed:
				_status.Text = L.T("Concluído · {0}", Mb(received));
				// Fills the bar even when the total was never known.
				_bar.Value = 1;
				_cancel.Visibility = System.Windows.Visibility.Collapsed;
				_open.Visibility = System.Windows.Visibility.Visible;
				break;
			case CoreWebView2DownloadState.Interrupted:
				_status.Text = L.T("Interrompido ({0})", _op.InterruptReason);
				_cancel.Visibility = System.Windows.Visibility.Collapsed;
				break;
		}
		Updated?.Invoke();
	}
}
