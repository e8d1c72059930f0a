/*
 * Declares two private helper types for the main window. The first is a value record for a
 * resolved drop position in the layer list: a parent folder, an optional sibling, whether to
 * insert after that sibling or into a folder, and an indent depth. The second is an enum of the
 * panels the left column can dock.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using PSet.App.ViewModels;
using PSet.App.Views;
using PSet.Core.Editing;
using PSet.Core.Model;
using PSet.Core.Services;

namespace PSet.App
{
    /// <summary>
    /// アプリケーションのメインウィンドウ。
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// レイヤー一覧ドラッグ中にドロップ先候補として解決した、解決済みの情報（計算ロジック）。
        /// </summary>
        private readonly record struct LayerDropTarget(LayerFolder Parent, LayerNode? Sibling, bool InsertAfter, bool IntoFolder, int IndentLevel);

        /// <summary>
        /// 左列ドッキングの表示対象。
        /// </summary>
        private enum DockedPanel
        {
            Layer,
            Palette,
            Pattern,
        }
    }
}
