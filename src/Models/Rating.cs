using Cyrirel.Views;

namespace Cyrirel.Models;

public class RatingCategory
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Emoji { get; set; }
    public string? Color { get; set; }
    public int DisplayOrder { get; set; }
}

public class SelfRating
{
    public List<SelfRatingDetail> RatingDetails { get; set; } = new();
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}

public class SelfRatingDetail
{
    public int CategoryId { get; set; }
    public int Value { get; set; }
    public RatingCategory? Category { get; set; }
}

public class RatingValue
{
    public int CategoryId { get; set; }
    public int Value { get; set; }
}

public class CreateFlexibleRating
{
    public int RatedUserId { get; set; }
    public List<RatingValue> Ratings { get; set; } = new();
}

/// <summary>
/// The answer to a submitted rating: the caller's own values and the rated user's new averages,
/// both keyed by category name.
/// </summary>
public class FlexibleRatingComparison
{
    public FlexibleRating? UserRating { get; set; }
    public FlexibleAverageRating AverageRating { get; set; } = new();
}

public class FlexibleRating
{
    public Dictionary<string, RatingValue> Ratings { get; set; } = new();
}

public class RatingComparisonData
{
    public string CategoryName { get; set; } = string.Empty;
    public string? CategoryEmoji { get; set; }
    public double UserRating { get; set; }
    public double AverageRating { get; set; }
}

/// <summary>
/// The fixed four-category summary the older My Rating page shows.
/// </summary>
public class AverageRating
{
    public int TotalRatings { get; set; }
    public double OverallRating { get; set; }
    public double HairRating { get; set; }
    public double LooksRating { get; set; }
    public double ClothingRating { get; set; }
    public double PostureRating { get; set; }
}
