/*
 * One group of the assets panel: a category of working-folder files, its label and icon, and the
 * files MainViewModel has filed under it.
 */
using System.Collections.ObjectModel;

namespace DralaLio.ViewModels;

/// <summary>
/// A category of assets with the files that belong to it.
/// </summary>
public class AssetCategoryViewModel
{
    public AssetCategoryViewModel(AssetCategory category, string displayName, string icon)
    {
        Category = category;
        DisplayName = displayName;
        Icon = icon;
    }

    public AssetCategory Category { get; }
    public string DisplayName { get; }
    public string Icon { get; }
    public ObservableCollection<AssetViewModel> Assets { get; } = new();
}
