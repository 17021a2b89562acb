using System.Globalization;

namespace Cyrirel.Converters;

/// <summary>
/// True (already friends) to "Friends", false to "Follow".
/// </summary>
public class BoolToFollowTextConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true ? "Friends" : "Follow";

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>
/// True (already friends) to the follow button's green, false to its violet.
/// </summary>
public class BoolToColorConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Color.FromArgb(value is true ? "#4CAF50" : "#6B47DC");

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
