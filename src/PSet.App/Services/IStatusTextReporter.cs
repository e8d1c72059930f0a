/*
 * Shows an already resolved text in the status bar for a short while.
 */
namespace PSet.App.Services;

/// <summary>解決済みの文言をステータスバーに一時表示する。</summary>
public interface IStatusTextReporter
{
    void ShowText(string text);
}
