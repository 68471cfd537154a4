/*
 * Turns a grapheme's details into display-ready data: its readings grouped by reading type, its
 * components in sort order, and the relative paths of its mnemonic images. The constructor does
 * all grouping, lookup and sorting once, so later property reads only format stored values. Each
 * reading group is an observable object. Its expansion state starts from its presentation metadata
 * and changes only through Toggle, which also raises change notifications for the labels that
 * depend on it.
 */
using Jallenix.Models.Writing;
using System.Linq;

namespace Jallenix.ViewModels.Dictionary.Presentation;

public sealed class GraphemeDetailsPresentation
{
    public GraphemeDetailsPresentation(GraphemeDetails model)
    {
        Model = model;
        // ToDictionary throws if two presentation entries share a ReadingTypeId.
        var metadataByType = model.ReadingTypePresentations.ToDictionary(static item => item.ReadingTypeId);
        ReadingGroups = model.Readings
            .GroupBy(static reading => reading.ReadingTypeId)
            .Select(group =>
            {
                // GroupBy never yields an empty group, so First is always available; its
                // ReadingType stands for the whole group.
                var reading = group.First();
                // A reading type with no metadata gets a fallback presentation built from the
                // current UI culture's two-letter language code and the reading type's own name.
                var presentation = metadataByType.TryGetValue(
                    group.Key,
                    out var metadata)
                    ? metadata
                    : new ReadingTypePresentation(
                        group.Key,
                        System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName,
                        reading.ReadingType.Name,
                        int.MaxValue,
                        false,
                        true);

                // Readings inside a group are ordered by their own SortOrder.
                return new GraphemeReadingGroupPresentation(
                    reading.ReadingType,
                    presentation,
                    group.OrderBy(static item => item.SortOrder).ToArray());
            })
            .OrderBy(static group => group.SortOrder)
            .ThenBy(static group => group.Label, System.StringComparer.Ordinal)
            .ThenBy(static group => group.ReadingType.Code, System.StringComparer.Ordinal)
            .ToArray();
        Components = model.Components
            .OrderBy(static component => component.SortOrder)
            .Select(static component => new GraphemeComponentPresentation(component))
            .ToArray();
        // Only assets whose role code exactly equals "mnemonicimage" are kept; the match is
        // case-sensitive.
        MnemonicImages = model.Assets
            .Where(static asset => asset.RoleCode == "mnemonicimage")
            .OrderBy(static asset => asset.SortOrder)
            .Select(static asset => asset.RelativePath)
            .ToArray();
    }

    public GraphemeDetails Model { get; }
    public string Text => Model.Text;
    public string MeaningsSummary => string.Join(", ", Model.Meanings);
    public IReadOnlyList<GraphemeReadingGroupPresentation> ReadingGroups { get; }
    public IReadOnlyList<GraphemeComponentPresentation> Components { get; }
    public IReadOnlyList<string> MnemonicImages { get; }
    public bool HasMnemonicImages => MnemonicImages.Count > 0;
    /// <summary>
    /// This is true when no asset matched, for example when a grapheme has zero image assets.
    /// </summary>
    public bool HasMnemonicImageFallback => !HasMnemonicImages;
}

public sealed class GraphemeReadingGroupPresentation : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    private bool _isExpanded;

    public GraphemeReadingGroupPresentation(
        ReadingType readingType,
        ReadingTypePresentation presentation,
        IReadOnlyList<GraphemeReading> readings)
    {
        ReadingType = readingType;
        Presentation = presentation;
        Readings = readings;
        // Expansion is copied from the metadata once; later changes go only through Toggle.
        _isExpanded = presentation.IsInitiallyExpanded;
    }

    public ReadingType ReadingType { get; }
    public ReadingTypePresentation Presentation { get; }
    public IReadOnlyList<GraphemeReading> Readings { get; }
    public string Label => Presentation.Label;
    public int SortOrder => Presentation.SortOrder;
    public bool IsCollapsible => Presentation.IsCollapsible;
    /// <summary>
    /// Groups that cannot collapse are shown as a single InlineLabel line instead of a toggle.
    /// </summary>
    public bool IsInline => !IsCollapsible;
    public string Summary => string.Join("、", Readings.Select(static reading => reading.Text));
    public string InlineLabel => Label + ": " + Summary;
    /// <summary>
    /// A label "X" with 3 readings gives "X (3) v" when expanded and "X (3) &gt;" when collapsed.
    /// </summary>
    public string ToggleLabel => $"{Label} ({Readings.Count}) {(IsExpanded ? "v" : ">")}";
    public bool IsExpandedSummaryVisible => IsCollapsible && IsExpanded;

    public bool IsExpanded
    {
        get => _isExpanded;
        private set
        {
            // SetProperty returns false when the value is unchanged. In that case the computed
            // properties below are not re-notified; when it does change, they must be raised by
            // hand because they derive from IsExpanded.
            if (SetProperty(ref _isExpanded, value))
            {
                OnPropertyChanged(nameof(ToggleLabel));
                OnPropertyChanged(nameof(IsExpandedSummaryVisible));
            }
        }
    }

    public void Toggle()
    {
        // For non-collapsible groups this does nothing, so inline groups keep their initial state.
        if (IsCollapsible)
            IsExpanded = !IsExpanded;
    }
}
