/*
 * Fills a fixed-size dialog with version details and opens the website link. The constructor reads
 * the version info once from the dialog's own assembly. It fills the text blocks and hides each
 * row whose source value is null or empty. The website address is kept in a field so the click
 * handler can launch it through the shell. A launch failure is logged as a warning and swallowed,
 * so the dialog stays open.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using PSet.App.Resources;
using PSet.App.Services;
using PSet.Core.Services;

namespace PSet.App.Views
{
    /// <summary>
    /// 「このアプリについて」詳細ダイアログのコードビハインド。
    ///
    /// <para>
    /// バージョン・ビルド日時・著作権・Webサイトリンクの表示、リンク起動、閉じる操作のみを担当する。
    /// それ以外の状態やロジックは持たない。サイトの起動に失敗したときは
    /// <see cref="IAppLogger"/> に warning を残し、ダイアログ自体は落とさない。
    /// </para>
    /// </summary>
    public partial class AboutDialog : Window
    {
        private readonly IAppLogger _logger;
        private readonly string _website;

        public AboutDialog(IAppLogger logger)
        {
            _logger = logger;

            InitializeComponent();

            AppVersionInfo info = AppVersionInfo.FromAssembly(typeof(AboutDialog).Assembly);
            // The address is kept here because the click handler reads this field rather than the
            // link's tooltip.
            _website = info.Website;

            VersionText.Text = info.Version;
            BetaText.Visibility = info.IsPreRelease ? Visibility.Visible : Visibility.Collapsed;

            // The localized build-date template is formatted even when BuildDate is empty. In that
            // case ShowOrHide collapses the row and discards the formatted text.
            ShowOrHide(BuildDateText, info.BuildDate,
                string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    Strings.Dlg_About_BuildDate, info.BuildDate));
            ShowOrHide(CopyrightText, info.Copyright, info.Copyright);

            // リンク(a 要素の表示テキスト)は固定ラベル。URL はツールチップに出す。
            WebsiteLinkText.Text = Strings.Dlg_About_Website;
            WebsiteLink.ToolTip = info.Website;
            WebsiteRow.Visibility = string.IsNullOrEmpty(info.Website)
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        /// <summary>
        /// Checks source but writes display, so the text can differ from the value tested, as with
        /// the formatted build date. An empty source collapses the block and leaves its text unset.
        /// </summary>
        private static void ShowOrHide(TextBlock block, string source, string display)
        {
            if (string.IsNullOrEmpty(source))
            {
                block.Visibility = Visibility.Collapsed;
                return;
            }
            block.Text = display;
        }

        private void WebsiteLink_OnClick(object sender, RoutedEventArgs e)
        {
            // The row is already collapsed when no website is set, so this guard covers a click
            // that should not occur.
            if (string.IsNullOrEmpty(_website))
            {
                return;
            }
            try
            {
                // 既定ブラウザで開く(URL 文字列を渡すだけで HTTP のやり取りはしない)。
                Process.Start(new ProcessStartInfo(_website) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                _logger.Warning("Webサイトを開けませんでした: " + ex.Message);
            }
        }

        private void CloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
