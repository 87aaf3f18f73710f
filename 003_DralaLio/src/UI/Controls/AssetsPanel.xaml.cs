/*
 * Shows a preview of whichever asset is bound to SelectedAsset, next to the category list passed
 * in through AssetCategories. Setting SelectedAsset fires the change callback, which runs
 * LoadPreview. LoadPreview writes either the file's text or an explanatory message into
 * PreviewContent and sets HasSelectedAsset, and the XAML can bind to both. The checks run in a
 * fixed order: missing file, size over the limit, extension not in the text list, then the
 * asynchronous read. Any exception along the way becomes an error message in the preview.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using DralaLio.ViewModels;

namespace DralaLio.UI.Controls
{
    public partial class AssetsPanel : UserControl
    {
        /// <summary>
        /// Only holds the categories for binding; no callback reacts when this value changes.
        /// </summary>
        public static readonly DependencyProperty AssetCategoriesProperty =
            DependencyProperty.Register(nameof(AssetCategories), typeof(System.Collections.ObjectModel.ObservableCollection<AssetCategoryViewModel>), typeof(AssetsPanel), new PropertyMetadata(null));

        /// <summary>
        /// WPF runs the callback only when the value actually changes, so setting the same asset
        /// instance again does not reload its preview.
        /// </summary>
        public static readonly DependencyProperty SelectedAssetProperty =
            DependencyProperty.Register(nameof(SelectedAsset), typeof(AssetViewModel), typeof(AssetsPanel), new PropertyMetadata(null, OnSelectedAssetChanged));

        public static readonly DependencyProperty PreviewContentProperty =
            DependencyProperty.Register(nameof(PreviewContent), typeof(string), typeof(AssetsPanel), new PropertyMetadata(string.Empty));

        /// <summary>
        /// LoadPreview sets this to true for any selected asset, even when the preview only shows a
        /// message, and to false only when the selection is cleared.
        /// </summary>
        public static readonly DependencyProperty HasSelectedAssetProperty =
            DependencyProperty.Register(nameof(HasSelectedAsset), typeof(bool), typeof(AssetsPanel), new PropertyMetadata(false));

        public System.Collections.ObjectModel.ObservableCollection<AssetCategoryViewModel> AssetCategories
        {
            get => (System.Collections.ObjectModel.ObservableCollection<AssetCategoryViewModel>)GetValue(AssetCategoriesProperty);
            set => SetValue(AssetCategoriesProperty, value);
        }

        public AssetViewModel? SelectedAsset
        {
            get => (AssetViewModel?)GetValue(SelectedAssetProperty);
            set => SetValue(SelectedAssetProperty, value);
        }

        public string PreviewContent
        {
            get => (string)GetValue(PreviewContentProperty);
            set => SetValue(PreviewContentProperty, value);
        }

        public bool HasSelectedAsset
        {
            get => (bool)GetValue(HasSelectedAssetProperty);
            set => SetValue(HasSelectedAssetProperty, value);
        }

        public AssetsPanel()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Static callbacks receive the owner object, so this routes the change to the instance
        /// that owns the property.
        /// </summary>
        private static void OnSelectedAssetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is AssetsPanel panel)
            {
                panel.LoadPreview();
            }
        }

        /// <summary>
        /// Control returns to the caller at the await, and PreviewContent keeps its earlier text
        /// until the read completes.
        /// </summary>
        private async void LoadPreview()
        {
            // A null selection clears both outputs and skips every file check.
            if (SelectedAsset == null)
            {
                PreviewContent = string.Empty;
                HasSelectedAsset = false;
                return;
            }

            HasSelectedAsset = true;

            try
            {
                // A missing file is reported as preview text rather than thrown, and
                // HasSelectedAsset stays true.
                if (!File.Exists(SelectedAsset.FilePath))
                {
                    PreviewContent = $"File not found: {SelectedAsset.FilePath}";
                    return;
                }

                var fileInfo = new FileInfo(SelectedAsset.FilePath);

                // Limit preview size to 1MB
                const long maxPreviewSize = 1024 * 1024;
                // A file of exactly 1,048,576 bytes still passes, while 1,048,577 bytes is
                // refused. The message shows the view model's FormattedSize, not fileInfo.Length.
                if (fileInfo.Length > maxPreviewSize)
                {
                    PreviewContent = $"File is too large to preview ({SelectedAsset.FormattedSize}).\n\nPath: {SelectedAsset.FilePath}";
                    return;
                }

                // Check if it's a text file we can preview
                var textExtensions = new[] { ".md", ".txt", ".cs", ".xaml", ".json", ".xml", ".html", ".css", ".js", ".ts", ".py", ".java", ".cpp", ".h", ".c", ".go", ".rs", ".toml", ".yaml", ".yml", ".config", ".ini" };

                // Matching is case-insensitive, so ".MD" matches ".md". Because every entry starts
                // with a dot, FileExtension must include the dot to match.
                bool canPreview = false;
                foreach (var ext in textExtensions)
                {
                    if (SelectedAsset.FileExtension.Equals(ext, StringComparison.OrdinalIgnoreCase))
                    {
                        canPreview = true;
                        break;
                    }
                }

                // Any extension that is not listed gets this message without the file being
                // opened, even if its contents are plain text.
                if (!canPreview)
                {
                    PreviewContent = $"Binary file preview not supported.\n\nFile: {SelectedAsset.FileName}\nSize: {SelectedAsset.FormattedSize}\nPath: {SelectedAsset.FilePath}";
                    return;
                }

                // ReadAllTextAsync detects the encoding from a byte order mark and otherwise reads
                // the file as UTF-8.
                var asset = SelectedAsset;
                var content = await File.ReadAllTextAsync(asset.FilePath);
                // An asset selected while this one was read shows its own preview, not this one
                if (ReferenceEquals(SelectedAsset, asset))
                    PreviewContent = content;
            }
            catch (Exception ex)
            {
                // Covers failures from the existence check, FileInfo and the read alike, such as a
                // file that cannot be accessed.
                PreviewContent = $"Error loading file: {ex.Message}\n\nPath: {SelectedAsset.FilePath}";
            }
        }
    }
}
