using System.Net.Http.Json;
using System.Runtime;
using System.Text.Json;


namespace Cyrirel.Views;

// Klasse für die flexible Durchschnittsbewertung
public class FlexibleAverageRating
{
    /// <summary>
    /// Holds one averaged rating per category; starts empty, so a listing without ratings yields no
    /// entries rather than null.
    /// </summary>
    public Dictionary<string, AverageRatingDetail> Ratings { get; set; } = new Dictionary<string, AverageRatingDetail>();
    /// <summary>
    /// Counted separately from the dictionary entries.
    /// </summary>
    public int TotalRatings { get; set; }
}

// Klasse für Details einer einzelnen Kategorie-Bewertung
public class AverageRatingDetail
{
    public int CategoryId { get; set; }
    public string CategoryName { get; set; } = string.Empty;
    public double AverageValue { get; set; }
}
