/*
 * Rebuilds all its rows each time Data is assigned. Each item becomes a bold category label, a bar
 * for the user's value, a bar for the average, and a line with both numbers. Changing the assigned
 * list in place does not redraw anything.
 */
using Cyrirel.Models;

namespace Cyrirel.Controls;

/// <summary>
/// One row per category: its emoji and name, the user's value beside the average, and a bar for
/// each on the 0-10 scale.
/// </summary>
public class RatingComparisonGraph : ContentView
{
    private const double BarWidth = 150;
    private readonly VerticalStackLayout _rows = new() { Spacing = 10 };
    private List<RatingComparisonData> _data = new();

    public RatingComparisonGraph()
    {
        Content = _rows;
    }

    public List<RatingComparisonData> Data
    {
        get => _data;
        set
        {
            // A null assignment is kept as an empty list, which leaves no rows.
            _data = value ?? new List<RatingComparisonData>();
            _rows.Clear();
            foreach (var item in _data)
            {
                _rows.Add(CreateRow(item));
            }
        }
    }

    private static View CreateRow(RatingComparisonData item)
    {
        var row = new VerticalStackLayout { Spacing = 4 };
        row.Add(new Label
        {
            Text = $"{item.CategoryEmoji} {item.CategoryName}",
            FontSize = 14,
            FontAttributes = FontAttributes.Bold,
            TextColor = Color.FromArgb("#333333")
        });
        row.Add(CreateBar(item.UserRating, "#1E2A5E"));
        row.Add(CreateBar(item.AverageRating, "#FF6B6B"));
        // User values print without a trailing zero and averages with one decimal, so 8 and 6.456
        // show as "8" and "6.5".
        row.Add(new Label
        {
            Text = $"You: {item.UserRating:0.#}   Average: {item.AverageRating:F1}",
            FontSize = 12,
            TextColor = Color.FromArgb("#666666")
        });
        return row;
    }

    /// <summary>
    /// The value is clamped to 0-10 and then scaled to the 150-unit bar: 7.5 gives 112.5, 12 gives
    /// 150 and -1 gives 0.
    /// </summary>
    private static View CreateBar(double value, string color) => new BoxView
    {
        Color = Color.FromArgb(color),
        HeightRequest = 10,
        CornerRadius = 5,
        WidthRequest = Math.Clamp(value, 0, 10) / 10.0 * BarWidth,
        HorizontalOptions = LayoutOptions.Start
    };
}
