/*
 * Lets the user drop an audio file onto a pad row to set its file, and opens dialogs to audition a
 * pad, edit its label or import a sound effect pack. The constructor routes drag enter, over,
 * leave and drop to one set of handlers. Enter and over check whether the row under the pointer
 * carries a PadViewModel and the drag holds an audio path, then move the "drop" class onto that
 * row. Leave and drop clear it, and a valid drop writes the path into the row's PadViewModel.
 * `_dropRow` holds the single highlighted row between these events.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using System;
using System.IO;
using System.Linq;
using Avalonia.Markup.Xaml;
using EventPlayerDesktop.App.Services;
using EventPlayerDesktop.App.ViewModels;

namespace EventPlayerDesktop.App.Views
{
    // Padページロジック
    public partial class PadSettingsPanel : UserControl
    {
        /// <summary>
        /// 音声ファイル拡張子
        /// </summary>
        private static readonly string[] AudioExtensions = [".wav", ".mp3", ".aiff", ".aif"];

        // ドロップ対象の行
        private Border? _dropRow;

        /// <summary>
        /// 初期化
        /// </summary>
        public PadSettingsPanel()
        {
            InitializeComponent();

            DragDrop.SetAllowDrop(this, true);
            // Enter and over share one handler so a row is highlighted as soon as a drag arrives;
            // Bubble lets events raised on a row's child controls reach this panel.
            AddHandler(DragDrop.DragEnterEvent, OnDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            AddHandler(DragDrop.DragOverEvent, OnDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            AddHandler(DragDrop.DragLeaveEvent, OnDragLeave, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            AddHandler(DragDrop.DropEvent, OnDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        }

        /// <summary>
        /// Padのファイル試聴ボタン押下時に呼ばれます
        /// </summary>
        private async void Audition_Click(object? sender, RoutedEventArgs e)
        {
            if (((sender as Control)?.DataContext) is not PadViewModel pad)
            {
                return;
            }

            if (TopLevel.GetTopLevel(this) is not Window window)
            {
                return;
            }

            await new PadAuditionDialog(pad.FilePath, pad.AudioDisplayName).ShowDialog(window);
        }

        private async void Label_Click(object? sender, RoutedEventArgs e)
        {
            if ((sender as Control)?.DataContext is not PadViewModel pad)
            {
                return;
            }

            if (TopLevel.GetTopLevel(this) is not Window window)
            {
                return;
            }

            // Only a non-null result replaces the label, so an empty string is still assigned.
            string? label = await new PadLabelDialog(pad.Label).ShowDialog<string?>(window);
            if (label is not null)
            {
                pad.Label = label;
            }
        }

        /// <summary>
        /// Padのサウンドエフェクトパックのインポートボタン押下時に呼ばれます
        /// </summary>
        private async void ImportSfxPack_Click(object? sender, RoutedEventArgs e)
        {
            if (TopLevel.GetTopLevel(this) is not Window window ||
                DataContext is not PadsViewModel settings)
            {
                return;
            }

            // フォルダ取得: MainWindowならそれを、それ以外は提供なし
            Func<System.Threading.Tasks.Task<string?>> pickFolder =
                window is MainWindow mainWindow ? mainWindow.PickFolderAsync : () => System.Threading.Tasks.Task.FromResult<string?>(null);
            // The folder picker comes from MainWindow; any other window gets a picker that always
            // yields null.
            await SoundEffectPackCoordinator.ImportManuallyAsync(window, settings, pickFolder);
        }

        /// <summary>
        /// ファイルドロップの入口
        /// </summary>
        private void OnDragOver(object? sender, DragEventArgs e)
        {
            Border? row = FindRow(e.Source);
            // Both conditions must hold: dragging a .txt file onto a pad row, or an .mp3 onto
            // empty space, ends in DragDropEffects.None with no highlight.
            if (row?.DataContext is PadViewModel && TryGetAudioPath(e, out _))
            {
                e.DragEffects = DragDropEffects.Copy;
                SetHighlight(row);
                e.Handled = true;
                return;
            }

            // The event is left unhandled here so other handlers can still act on it.
            e.DragEffects = DragDropEffects.None;
            SetHighlight(null);
        }

        /// <summary>
        /// ファイルドロップから離れ
        /// </summary>
        private void OnDragLeave(object? sender, DragEventArgs e) => SetHighlight(null);

        /// <summary>
        /// ファイル落下時に1つ目の音声を取り込む
        /// </summary>
        private void OnDrop(object? sender, DragEventArgs e)
        {
            // 落下位置の行のPad情報
            if (FindRow(e.Source)?.DataContext is not PadViewModel pad ||
                !TryGetAudioPath(e, out string path))
            {
                // Every drop clears the highlight, whether or not it is accepted.
                SetHighlight(null);
                return;
            }

            // ドロップした音声ファイルのパスをセット
            SetHighlight(null);
            // Only the first audio path found by TryGetAudioPath is used, even when several files
            // are dropped.
            pad.FilePath = path;
            e.Handled = true;
        }

        /// <summary>
        /// 押された元から行のBorderを探す
        /// </summary>
        private static Border? FindRow(object? source) =>
            (source as Visual)?.GetSelfAndVisualAncestors().OfType<Border>()
                .FirstOrDefault(border => border.Classes.Contains("padrow"));

        /// <summary>
        /// ドロップ対象の行を強調表示を指定
        /// </summary>
        private void SetHighlight(Border? row)
        {
            // DragOver fires repeatedly over the same row, so an unchanged target is skipped.
            if (ReferenceEquals(_dropRow, row))
            {
                return;
            }

            // The old row loses the class before the new one gains it, so at most one row shows as
            // a drop target; null clears all.
            _dropRow?.Classes.Set("drop", false);
            _dropRow = row;
            _dropRow?.Classes.Set("drop", true);
        }

        /// <summary>
        /// ドロップから音声を抽出する
        /// </summary>
        private static bool TryGetAudioPath(DragEventArgs e, out string path)
        {
            // 1点落とし対応用に先頭のファイルを対象
            // そんな使い方しないとは思うけど一応
            if (e.Data.Get(DataFormats.Text) is string text && File.Exists(text) && IsAudioFile(text))
            {
                // A text payload is accepted only when it names an existing file with an audio
                // extension, and it is checked before the file list.
                path = text;
                return true;
            }

            var items = e.Data.GetFiles();
            if (items is not null)
            {
                // The first item with a local path and an audio extension wins. Items with no
                // local path are skipped.
                foreach (IStorageItem item in items)
                {
                    string? itemPath = item.TryGetLocalPath();
                    // The extension compare ignores case: "Song.MP3" matches ".mp3", while
                    // "take.flac" or a name with no extension matches nothing.
                    if (!string.IsNullOrWhiteSpace(itemPath) && IsAudioFile(itemPath))
                    {
                        path = itemPath;
                        return true;
                    }
                }
            }

            // On failure `path` is set to an empty string because an out parameter must be
            // assigned.
            path = string.Empty;
            return false;
        }

        /// <summary>
        /// 音声ファイル拡張子のチェック
        /// </summary>
        private static bool IsAudioFile(string path) =>
            Array.Exists(AudioExtensions, extension =>
                string.Equals(extension, Path.GetExtension(path), StringComparison.OrdinalIgnoreCase));
    }
}
