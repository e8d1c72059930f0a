/*
 * Hosts a detached side panel. Closing is cancelled unless ForceClose has set the flag first, and
 * each cancelled close raises ReturnRequested afterwards.
 */
using System.ComponentModel;
using System.Windows;

namespace PSet.App.Views;

/// <summary>
/// サイドパネルを単体ウィンドウとして切り出すためのホスト窓。
/// ×ボタン・Alt + F4 などウィンドウを閉じる経路は、必ず戻る操作へ置き換える。
/// </summary>
public partial class FloatingPanelWindow : Window
{
    private bool _allowClose;

    public FloatingPanelWindow() => InitializeComponent();

    public event Action? ReturnRequested;

    public void ForceClose()
    {
        _allowClose = true;
        Close();
    }

    private void Window_OnClosing(object sender, CancelEventArgs e)
    {
        if (_allowClose)
        {
            return;
        }
        e.Cancel = true;
        // Posted to the dispatcher so handlers run after Closing has returned.
        Dispatcher.BeginInvoke(new Action(() => ReturnRequested?.Invoke()));
    }
}
