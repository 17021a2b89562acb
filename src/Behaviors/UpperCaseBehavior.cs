/*
 * Subscribes to an Entry's text changes while attached, rewrites new text that is not upper-case,
 * and unsubscribes on detach.
 */
namespace Cyrirel.Behaviors;

/// <summary>
/// Keeps an Entry's text upper-case as it is typed.
/// </summary>
public class UpperCaseBehavior : Behavior<Entry>
{
    protected override void OnAttachedTo(Entry entry)
    {
        base.OnAttachedTo(entry);
        entry.TextChanged += OnTextChanged;
    }

    protected override void OnDetachingFrom(Entry entry)
    {
        entry.TextChanged -= OnTextChanged;
        base.OnDetachingFrom(entry);
    }

    private static void OnTextChanged(object? sender, TextChangedEventArgs e)
    {
        // Setting Text raises TextChanged again, but by then the text already equals its
        // upper-case form, so the handler stops there instead of looping.
        if (sender is Entry entry && e.NewTextValue is { } text && text != text.ToUpperInvariant())
        {
            entry.Text = text.ToUpperInvariant();
        }
    }
}
