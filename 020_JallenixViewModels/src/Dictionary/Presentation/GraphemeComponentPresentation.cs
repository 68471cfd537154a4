/*
 * Wraps a grapheme component for display and joins its optional position, radical flag and depth
 * into one summary line.
 */
using Jallenix.Models.Writing;

namespace Jallenix.ViewModels.Dictionary.Presentation;

public sealed class GraphemeComponentPresentation
{
    public GraphemeComponentPresentation(GraphemeComponent model)
    {
        Model = model;
    }

    public GraphemeComponent Model { get; }
    public string Text => Model.Text;
    public string Meaning => Model.Meaning;

    public string MetadataSummary
    {
        get
        {
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(Model.Position))
            {
                parts.Add(Model.Position);
            }
            if (Model.IsFormalRadical)
            {
                parts.Add("Radical");
            }
            if (Model.Depth is not null)
            {
                parts.Add($"Depth {Model.Depth.Value}");
            }

            // For example, position "Top", a formal radical and depth 2 give "Top • Radical •
            // Depth 2"; with none of the three set the result is an empty string.
            return string.Join(" • ", parts);
        }
    }
}
