/*
 * Shows the user's ratings from others, compares them with the user's self-rating, and draws a
 * trend chart built from random variation around the current average. Each time the page appears,
 * LoadData fetches the category list first and then the comparison for the stored user id.
 * UpdateUI then builds the breakdown rows, the per-category comparison bars, the insight text, the
 * overall accuracy and the trend chart, all from that one response. Categories are matched to
 * average ratings by name and to self-ratings by category id, and a missing self value counts as
 * 0. The last comparison is kept in a field so the period buttons can rebuild the trend chart
 * without refetching.
 */
using Cyrirel.Services;
using Cyrirel.Models;

namespace Cyrirel.Views;

public partial class MyRatingPageFlexible : ContentPage
{
    /// <summary>
    /// Shared API client; each load step copies the stored auth token into it before sending its
    /// request.
    /// </summary>
    private readonly ApiService _apiService;
    private readonly IConfigurationService _configService;
    /// <summary>
    /// Category list from the last successful fetch. It starts empty, so no breakdown or comparison
    /// rows are drawn until categories load, because UpdateUI walks this list.
    /// </summary>
    private List<RatingCategory> _categories = new();
    /// <summary>
    /// Text of the selected period button. It is only used, lowercased, in the upward-trend
    /// message, e.g. "30 days".
    /// </summary>
    private string _selectedPeriod = "30 Days";
    /// <summary>
    /// Last comparison passed to UpdateUI, kept so CreateTrendChart can rerun from
    /// OnPeriodSelected.
    /// </summary>
    private RatingComparisonDto? _currentComparison;

    /// <summary>
    /// Both services come from the caller; nothing is loaded here, since loading starts in
    /// OnAppearing.
    /// </summary>
    public MyRatingPageFlexible(ApiService apiService, IConfigurationService configService)
    {
        InitializeComponent();
        _apiService = apiService;
        _configService = configService;
    }

    /// <summary>
    /// Categories must load before ratings, since UpdateUI walks _categories to decide which
    /// averages to show. In the reverse order, the render would use the previous or empty list.
    /// </summary>
    public async Task LoadData()
    {
        await LoadRatingCategories();
        await LoadMyRatings();
    }

    /// <summary>
    /// Runs on every appearance, so returning to the page refetches both categories and ratings.
    /// Nothing awaits this async void; each load method wraps its work in try/catch.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await LoadData();
    }

    private async Task LoadRatingCategories()
    {
        try
        {
            // The token is read from secure storage on each load and is only set when present.
            // Without one, the request is still sent without calling SetAuthToken.
            var token = await SecureStorage.GetAsync("auth_token");
            if (!string.IsNullOrEmpty(token))
            {
                _apiService.SetAuthToken(token);
            }

            var categories = await _apiService.GetAsync<List<RatingCategory>>("ratingcategory");
            // A null response becomes an empty list. On an exception, _categories keeps its
            // previous contents and the user sees an alert.
            _categories = categories ?? new List<RatingCategory>();
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Error loading categories: {ex.Message}");
            await DisplayAlert("Error", "Failed to load rating categories", "OK");
        }
    }

    private async Task LoadMyRatings()
    {
        try
        {
            // The user id goes into the request path, e.g. user 42 requests
            // flexiblerating/comparison/42.
            var userId = await SecureStorage.GetAsync("user_id");
            if (string.IsNullOrEmpty(userId))
            {
                // User not authenticated, skip loading ratings
                System.Diagnostics.Debug.WriteLine("User not authenticated, skipping ratings load");
                return;
            }

            var token = await SecureStorage.GetAsync("auth_token");
            if (!string.IsNullOrEmpty(token))
            {
                _apiService.SetAuthToken(token);
            }

            var comparison = await _apiService.GetAsync<RatingComparisonDto>($"flexiblerating/comparison/{userId}");
            // A null comparison leaves the page as last drawn. Failures here are only logged, with
            // no alert, unlike category loading.
            if (comparison != null)
            {
                UpdateUI(comparison);
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Error loading ratings: {ex.Message}");
        }
    }

    /// <summary>
    /// Builds every rating section from one comparison. With zero total ratings it shows only the
    /// no-ratings frame and returns before the containers are cleared. Otherwise it walks
    /// categories by DisplayOrder and sums the matched category averages. It then shows or hides
    /// the self-comparison sections, depending on whether a self-rating exists.
    /// </summary>
    private void UpdateUI(RatingComparisonDto comparison)
    {
        // Stored before the early return, so a later trend-chart rebuild uses this response.
        _currentComparison = comparison;
        // Update total ratings
        TotalRatingsLabel.Text = $"Based on {comparison.AverageRating.TotalRatings} ratings";
        
        // Show/hide no ratings message
        if (comparison.AverageRating.TotalRatings == 0)
        {
            NoRatingsFrame.IsVisible = true;
            ComparisonFrame.IsVisible = false;
            TrendsFrame.IsVisible = false;
            return;
        }
        
        NoRatingsFrame.IsVisible = false;
        ComparisonFrame.IsVisible = true;

        double overallScore = 0;
        int categoryCount = 0;

        // Clear existing content
        RatingBreakdownContainer.Clear();
        // Both containers are rebuilt from scratch, so repeated appearances don't duplicate rows.
        ComparisonChartContainer.Clear();

        // Update category ratings
        foreach (var category in _categories.OrderBy(c => c.DisplayOrder))
        {
            // Averages are keyed by category name. Categories with no average entry are skipped
            // and don't count toward the overall score.
            if (comparison.AverageRating.Ratings.TryGetValue(category.Name, out var detail))
            {
                overallScore += detail.AverageValue;
                categoryCount++;

                // Add to main rating breakdown
                AddRatingBreakdown(category, detail.AverageValue);
                
                // Add to comparison chart if self-rating exists
                if (comparison.SelfRating != null)
                {
                    // Self-ratings are matched by category id instead; a category the user didn't
                    // self-rate compares as 0.
                    var selfValue = comparison.SelfRating.Ratings
                        .FirstOrDefault(r => r.CategoryId == category.Id)?.Value ?? 0;
                    
                    AddComparisonChart(category, selfValue, detail.AverageValue);
                }
            }
        }

        // Update overall score
        if (categoryCount > 0)
        {
            // The overall score is the plain mean of the matched category averages, e.g. 8.0, 6.5
            // and 7.0 give 7.17, shown as 7.2. With no matches, the label and messages keep their
            // previous text, and overallScore stays 0 for the comparison below.
            overallScore /= categoryCount;
            OverallScoreLabel.Text = overallScore.ToString("F1");
            
            // Update overall emoji and message
            UpdateOverallEmoji(overallScore);
            UpdateVibeMessage(overallScore);
        }

        // Show the comparison and trends sections
        if (comparison.SelfRating != null)
        {
            // Self vs Others comparison is already shown via AddComparisonChart
            ComparisonFrame.IsVisible = true;
            
            // Generate insights
            GenerateInsights(comparison);
            
            // Show overall comparison (need to aggregate all category ratings)
            ShowOverallComparison(comparison, overallScore);
            // ShowOverallComparison receives overallScore as the others' overall, which is 0 if no
            // category matched.
            OverallComparisonFrame.IsVisible = true;
            
            TrendsFrame.IsVisible = true;
            // Not awaited: LoadTrendsData is async void, so the chart appears only after its
            // storage reads finish, after UpdateUI has returned.
            LoadTrendsData();
        }
        else
        {
            // Without a self-rating, ComparisonFrame (made visible above) is hidden again, along
            // with the overall comparison and the trends.
            ComparisonFrame.IsVisible = false;
            OverallComparisonFrame.IsVisible = false;
            TrendsFrame.IsVisible = false;
        }
    }

    /// <summary>
    /// Adds one row per category: the name, a mood emoji for the score, a badge with the score to
    /// one decimal, and a bar. The category color falls back to the app's purple when null.
    /// </summary>
    private void AddRatingBreakdown(RatingCategory category, double averageValue)
    {
        var stackLayout = new VerticalStackLayout { Spacing = 5 };

        // Category name and emoji
        var headerLayout = new HorizontalStackLayout { Spacing = 10 };
        var nameLabel = new Label
        {
            Text = $"{category.Emoji} {category.Name}",
            TextColor = Color.FromArgb("#333333"),
            FontSize = 16,
            WidthRequest = 100
        };
        headerLayout.Add(nameLabel);

        // Add emoji based on score
        var scoreEmojiLabel = new Label
        {
            Text = GetEmojiForScore(averageValue),
            FontSize = 20
        };
        headerLayout.Add(scoreEmojiLabel);

        // Score badge - use app theme colors
        var scoreBadge = new Frame
        {
            BackgroundColor = Color.FromArgb(category.Color ?? "#4A5899"),
            CornerRadius = 12,
            Padding = new Thickness(6, 2),
            HasShadow = false,
            HorizontalOptions = LayoutOptions.EndAndExpand,
            Content = new Label
            {
                Text = averageValue.ToString("F1"),
                TextColor = Colors.White,
                FontAttributes = FontAttributes.Bold,
                FontSize = 14
            }
        };
        headerLayout.Add(scoreBadge);

        stackLayout.Add(headerLayout);

        // Add rating visualization bar
        var ratingBar = new ProgressBar
        {
            Progress = averageValue / 10.0,
            ProgressColor = Color.FromArgb(category.Color ?? "#4A5899"),
            HeightRequest = 12,
            ScaleY = 2
        };
        // The bar's Progress takes 0 to 1, so the 0–10 average is divided by 10, e.g. 7.3 fills
        // 73% of the bar.
        stackLayout.Add(ratingBar);

        RatingBreakdownContainer.Add(stackLayout);
    }

    /// <summary>
    /// Draws a 150-wide grey track with the self bar and a 70%-opacity others bar stacked in the
    /// same grid cell. Both bars are left-aligned, so their overlap shows the gap. The values row
    /// shows self as an integer and others to one decimal.
    /// </summary>
    private void AddComparisonChart(RatingCategory category, int selfValue, double othersValue)
    {
        var frame = new Frame
        {
            BackgroundColor = Color.FromArgb("#F8F9FA"),
            CornerRadius = 10,
            Padding = 15,
            HasShadow = false,
            Margin = new Thickness(0, 0, 0, 10)
        };

        var grid = new Grid
        {
            RowDefinitions = new RowDefinitionCollection
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = new GridLength(10) },
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = new GridLength(5) },
                new RowDefinition { Height = GridLength.Auto }
            },
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition { Width = new GridLength(100) },
                new ColumnDefinition { Width = GridLength.Star }
            }
        };

        // Category name spanning multiple rows
        var categoryLabel = new Label
        {
            Text = $"{category.Emoji} {category.Name}",
            FontSize = 16,
            FontAttributes = FontAttributes.Bold,
            TextColor = Color.FromArgb("#333333"),
            VerticalOptions = LayoutOptions.Center
        };
        // The name spans all five rows of the outer grid. Bars sit in row 2 and values in row 4,
        // with rows 1 and 3 as fixed 10 and 5 spacers.
        Grid.SetRowSpan(categoryLabel, 5);
        grid.Add(categoryLabel, 0, 0);

        // Create a container for the bars with better spacing
        var barsContainer = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition { Width = new GridLength(150) }
            }
        };

        // Background bar (max rating indicator)
        var bgFrame = new Frame
        {
            BackgroundColor = Color.FromArgb("#E0E0E0"),
            CornerRadius = 12,
            HeightRequest = 24,
            Padding = 0,
            HasShadow = false
        };
        barsContainer.Add(bgFrame, 0, 0);

        // Self rating bar
        var selfRatingPercent = selfValue / 10.0;
        // Widths scale a 0–10 score to the 150 track, e.g. self 6 gives 90 and others 7.4 gives
        // 111.
        var selfBarWidth = selfRatingPercent * 150;
        var selfBar = new Frame
        {
            BackgroundColor = Color.FromArgb("#4A5899"), // You - Dark Purple
            CornerRadius = 12,
            HasShadow = false,
            HeightRequest = 24,
            WidthRequest = selfBarWidth,
            HorizontalOptions = LayoutOptions.Start,
            Padding = 0,
            Margin = new Thickness(0)
        };
        barsContainer.Add(selfBar, 0, 0);

        // Others rating bar (semi-transparent)
        var othersRatingPercent = othersValue / 10.0;
        var othersBarWidth = othersRatingPercent * 150;
        var othersBar = new Frame
        {
            BackgroundColor = Color.FromArgb("#FF6B6B"), // Others - Light Red/Pink
            CornerRadius = 12,
            HasShadow = false,
            HeightRequest = 24,
            WidthRequest = othersBarWidth,
            HorizontalOptions = LayoutOptions.Start,
            Padding = 0,
            Margin = new Thickness(0),
            Opacity = 0.7
        };
        // Added last, so the others bar draws on top of the self bar.
        barsContainer.Add(othersBar, 0, 0);
        
        grid.Add(barsContainer, 1, 2);

        // Values row with enhanced details
        var valuesLayout = new HorizontalStackLayout
        {
            Spacing = 20
        };
        
        // Self value
        var selfValueLabel = new Label
        {
            Text = $"You: {selfValue}",
            TextColor = Color.FromArgb("#4A5899"), // Match blue-purple bar
            FontSize = 12,
            FontAttributes = FontAttributes.Bold
        };
        valuesLayout.Add(selfValueLabel);

        // Others value
        var othersValueLabel = new Label
        {
            Text = $"Others: {othersValue:F1}",
            TextColor = Color.FromArgb("#FF6B6B"), // Match red-orange bar
            FontSize = 12,
            FontAttributes = FontAttributes.Bold
        };
        valuesLayout.Add(othersValueLabel);

        // Difference indicator
        var difference = selfValue - othersValue;
        // Only gaps of half a point or more get a marker. For example, self 6 against others 7.4
        // gives -1.4, shown as "(-1.4)" in red; the minus sign comes from the F1 format.
        if (Math.Abs(difference) >= 0.5)
        {
            var diffText = difference > 0 ? $"(+{difference:F1})" : $"({difference:F1})";
            var diffColor = difference > 0 ? "#4CAF50" : "#FF6B6B"; // Green if higher, red if lower
            var diffLabel = new Label
            {
                Text = diffText,
                TextColor = Color.FromArgb(diffColor),
                FontSize = 12,
                FontAttributes = FontAttributes.Bold
            };
            valuesLayout.Add(diffLabel);
        }

        grid.Add(valuesLayout, 1, 4);

        frame.Content = grid;
        ComparisonChartContainer.Add(frame);
    }

    /// <summary>
    /// Classifies each category that has an average as matching (within 0.5), self-higher or
    /// self-lower, then turns the counts into one or two sentences.
    /// </summary>
    private void GenerateInsights(RatingComparisonDto comparison)
    {
        if (comparison.SelfRating == null) return;

        var insights = new List<string>();
        
        // Count categories where self-awareness matches others' perception
        int matchingCategories = 0;
        int selfHigherCategories = 0;
        int selfLowerCategories = 0;
        
        // Iterates _categories in list order; the order doesn't matter here, since only counts are
        // kept.
        foreach (var category in _categories)
        {
            if (comparison.AverageRating.Ratings.TryGetValue(category.Name, out var othersDetail))
            {
                var selfValue = comparison.SelfRating.Ratings
                    .FirstOrDefault(r => r.CategoryId == category.Id)?.Value ?? 0;
                
                var diff = selfValue - othersDetail.AverageValue;
                if (Math.Abs(diff) < 0.5) // Within 0.5 points
                {
                    matchingCategories++;
                }
                else if (diff > 0)
                {
                    selfHigherCategories++;
                }
                else
                {
                    selfLowerCategories++;
                }
            }
        }
        
        // Generate insights based on self-awareness
        // 60% or more of the categories that others have rated match
        if (matchingCategories > 0 && matchingCategories >= (matchingCategories + selfHigherCategories + selfLowerCategories) * 0.6)
        {
            // Matching wins when it covers at least 60% of the compared categories, e.g. 3 of 5,
            // since 3 ≥ 3.0. Otherwise the larger of higher and lower decides, and a tie adds no
            // main sentence.
            insights.Add("🎯 You have great self-awareness! Your self-perception aligns well with how others see you.");
        }
        else if (selfHigherCategories > selfLowerCategories)
        {
            insights.Add("🔍 You tend to rate yourself higher than others do. Consider asking for feedback to understand their perspective.");
        }
        else if (selfLowerCategories > selfHigherCategories)
        {
            insights.Add("✨ You're being too modest! Others see you more positively than you see yourself.");
        }
        
        // Additional context based on mixed self-perception
        if (selfHigherCategories > 0 && selfLowerCategories > 0)
        {
            // Can be added alongside any sentence above, including the self-awareness one,
            // whenever at least one category falls on each side.
            insights.Add("⚖️ You have mixed self-perception - confident in some areas, modest in others.");
        }

        // Falls back to the prompt when no sentence applied, e.g. when no category had both a
        // definition and an average.
        InsightsLabel.Text = insights.Count > 0 
            ? string.Join(" ", insights) 
            : "Keep collecting ratings to generate insights!";
    }

    /// <summary>
    /// Averages the user's nonzero self values across all categories and compares that with the
    /// others' overall. It scales two circles and writes an accuracy score and message.
    /// </summary>
    private void ShowOverallComparison(RatingComparisonDto comparison, double othersAverage)
    {
        if (comparison.SelfRating == null) return;

        // Calculate overall self rating (average of all positive category ratings)
        double overallSelfRating = 0;
        int categoryCount = 0;
        
        foreach (var category in _categories)
        {
            var selfValue = comparison.SelfRating.Ratings
                .FirstOrDefault(r => r.CategoryId == category.Id)?.Value ?? 0;
            
            // Zero is treated as not rated and left out of the mean; if every value is zero, the
            // self overall stays 0.
            if (selfValue > 0)
            {
                overallSelfRating += selfValue;
                categoryCount++;
            }
        }
        
        if (categoryCount > 0)
        {
            overallSelfRating = overallSelfRating / categoryCount;
        }

        // Update labels
        SelfOverallLabel.Text = overallSelfRating.ToString("F1");
        OthersOverallLabel.Text = othersAverage.ToString("F1");

        // Animate circles based on ratings (scale from 0.8 to 1.2 based on rating)
        var selfScale = 0.8 + (overallSelfRating / 10.0) * 0.4;
        // Scale runs linearly from 0.8 at 0 to 1.2 at 10, e.g. 7.5 gives 0.8 + 0.75 × 0.4 = 1.1.
        var othersScale = 0.8 + (othersAverage / 10.0) * 0.4;

        // The animation is posted to the main thread and not awaited, so the accuracy text is set
        // without waiting for the 500 ms scaling.
        Device.BeginInvokeOnMainThread(async () =>
        {
            await Task.WhenAll(
                SelfRatingCircle.ScaleTo(selfScale, 500, Easing.CubicOut),
                OthersRatingCircle.ScaleTo(othersScale, 500, Easing.CubicOut)
            );
        });

        // Calculate accuracy
        var ratingDifference = Math.Abs(overallSelfRating - othersAverage);
        // Each rating point of difference costs ten points of accuracy, e.g. self 7.0 against
        // others 8.3 gives 1.3 and 87%. The result is clamped to 0–100, so a gap of 10 gives 0.
        var accuracyPercentage = 100 - (ratingDifference * 10); // Each point difference = 10% accuracy reduction
        accuracyPercentage = Math.Max(0, Math.Min(100, accuracyPercentage));
        
        // Determine accuracy message
        if (ratingDifference < 0.5)
        {
            // Bands: under 0.5 is green and under 1.5 is orange. Larger gaps pick red or blue by
            // which side is higher and state the gap to one decimal.
            AccuracyLabel.Text = $"🎯 {accuracyPercentage:F0}% Accurate!";
            AccuracyLabel.TextColor = Color.FromArgb("#4CAF50");
            AccuracyMessageLabel.Text = "Your self-perception is spot on!";
        }
        else if (ratingDifference < 1.5)
        {
            AccuracyLabel.Text = $"👍 {accuracyPercentage:F0}% Accurate";
            AccuracyLabel.TextColor = Color.FromArgb("#FF9800");
            AccuracyMessageLabel.Text = "Pretty close! Minor perception gap.";
        }
        else if (overallSelfRating > othersAverage)
        {
            AccuracyLabel.Text = $"🔍 {accuracyPercentage:F0}% Accurate";
            AccuracyLabel.TextColor = Color.FromArgb("#FF6B6B");
            AccuracyMessageLabel.Text = $"You rate yourself {ratingDifference:F1} points higher than others do.";
        }
        else
        {
            AccuracyLabel.Text = $"✨ {accuracyPercentage:F0}% Accurate";
            AccuracyLabel.TextColor = Color.FromArgb("#2196F3");
            AccuracyMessageLabel.Text = $"Others rate you {ratingDifference:F1} points higher than you rate yourself!";
        }
        
        // Add humorous touch
        if (overallSelfRating > othersAverage + 2)
        {
            // Appended only when the gap exceeds 2 points, so it always follows one of the last
            // two messages.
            AccuracyMessageLabel.Text += " 😅 Maybe a reality check is needed?";
        }
        else if (othersAverage > overallSelfRating + 2)
        {
            AccuracyMessageLabel.Text += " 🌟 Be more confident!";
        }
    }

    /// <summary>
    /// Async void, so UpdateUI can call it without awaiting. It reads the user id and token and
    /// then draws the chart, returning with no chart when no user id is stored. Exceptions are
    /// logged.
    /// </summary>
    private async void LoadTrendsData()
    {
        try
        {
            var userId = await SecureStorage.GetAsync("user_id");
            if (string.IsNullOrEmpty(userId)) return;

            var token = await SecureStorage.GetAsync("auth_token");
            if (!string.IsNullOrEmpty(token))
            {
                _apiService.SetAuthToken(token);
            }

            // Generate sample trend data based on current ratings
            CreateTrendChart();
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Error loading trends: {ex.Message}");
        }
    }

    /// <summary>
    /// Draws ten points, one every third day over the last 30. Each point is the mean of all
    /// category averages plus a random offset of up to ±0.75, clamped to 1–10. A new Random is made
    /// per call, so each redraw, including one from the period buttons, produces different points.
    /// </summary>
    private void CreateTrendChart()
    {
        // Clear previous chart
        TrendChartContainer.Clear();
        
        if (_currentComparison?.AverageRating?.Ratings == null)
            return;
        
        // Calculate overall score from categories
        var avgScore = _currentComparison.AverageRating.Ratings.Values.Average(r => r.AverageValue);
        var variation = 1.5; // Amount of variation for trend simulation
        
        // Generate mock trend points
        var trendPoints = new List<TrendPoint>();
        var random = new Random();
        var startDate = DateTime.Now.AddDays(-30);
        
        // i = 0, 3, …, 27 gives 10 points.
        for (int i = 0; i < 30; i += 3)
        {
            var trendScore = avgScore + (random.NextDouble() - 0.5) * variation;
            trendPoints.Add(new TrendPoint
            {
                Date = startDate.AddDays(i),
                Score = Math.Clamp(trendScore, 1, 10)
            });
        }
        
        // Create simple dot chart with labels at bottom
        var chartFrame = new Frame
        {
            BackgroundColor = Color.FromArgb("#F8F9FA"),
            CornerRadius = 10,
            Padding = 15,
            HasShadow = false
        };
        
        var chartGrid = new Grid
        {
            RowDefinitions = new RowDefinitionCollection
            {
                new RowDefinition { Height = new GridLength(150) },
                new RowDefinition { Height = GridLength.Auto }
            }
        };
        
        // Dot chart area
        var dotChart = new Grid
        {
            HeightRequest = 150
        };

        // Plot dots
        for (int i = 0; i < trendPoints.Count; i++)
        {
            // Dots are placed by translation from the bottom-left. x = i/9 × 300, so the last dot
            // sits at 300. y moves up by score/10 × 130, e.g. a score of 7 lifts 91 within the
            // 150-high area.
            var dot = new Frame
            {
                BackgroundColor = Color.FromArgb("#4A5899"),
                CornerRadius = 3,
                WidthRequest = 6,
                HeightRequest = 6,
                HasShadow = false,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.End,
                TranslationX = (double)i / (trendPoints.Count - 1) * 300,
                TranslationY = -trendPoints[i].Score / 10 * 130
            };
            dotChart.Add(dot);
        }
        
        chartGrid.Add(dotChart, 0, 0);
        
        // Labels at bottom
        var labelsLayout = new HorizontalStackLayout
        {
            HorizontalOptions = LayoutOptions.FillAndExpand
        };
        labelsLayout.Add(new Label { Text = "30 days ago", FontSize = 10, TextColor = Color.FromArgb("#666") });
        labelsLayout.Add(new Label { Text = "Today", FontSize = 10, TextColor = Color.FromArgb("#666"), HorizontalOptions = LayoutOptions.EndAndExpand });
        
        chartGrid.Add(labelsLayout, 0, 1);
        
        chartFrame.Content = chartGrid;
        TrendChartContainer.Add(chartFrame);
        
        // Add trend insight
        var firstScore = trendPoints.First().Score;
        var lastScore = trendPoints.Last().Score;
        // The insight compares only the first and last points, with a difference within ±0.5
        // counted as steady.
        var scoreDiff = lastScore - firstScore;
        
        var trendInsight = new Label
        {
            Text = scoreDiff > 0.5 
                ? $"📈 Trending up! +{scoreDiff:F1} points over {_selectedPeriod.ToLower()}"
                : scoreDiff < -0.5 
                    ? $"📉 Slight dip of {Math.Abs(scoreDiff):F1} points, but keep going!"
                    : "📊 Steady performance - consistency is key!",
            FontSize = 14,
            FontAttributes = FontAttributes.Bold,
            TextColor = scoreDiff > 0.5 
                ? Color.FromArgb("#4CAF50") 
                : scoreDiff < -0.5 
                    ? Color.FromArgb("#FF6B6B") 
                    : Color.FromArgb("#666666"),
            HorizontalOptions = LayoutOptions.Center
        };
        TrendChartContainer.Add(trendInsight);
    }

    /// <summary>
    /// Shared handler for the three period buttons. It resets all three to grey, highlights the
    /// tapped one, stores its text and redraws the trend chart; no ratings are refetched.
    /// </summary>
    private void OnPeriodSelected(object? sender, EventArgs e)
    {
        if (sender is Button button)
        {
            // Update button states
            Last7DaysButton.BackgroundColor = Color.FromArgb("#E0E0E0");
            Last7DaysButton.TextColor = Color.FromArgb("#333");
            Last30DaysButton.BackgroundColor = Color.FromArgb("#E0E0E0");
            Last30DaysButton.TextColor = Color.FromArgb("#333");
            AllTimeButton.BackgroundColor = Color.FromArgb("#E0E0E0");
            AllTimeButton.TextColor = Color.FromArgb("#333");

            button.BackgroundColor = Color.FromArgb("#4A5899");
            button.TextColor = Colors.White;

            _selectedPeriod = button.Text;
            CreateTrendChart(); // Recreate chart with new period label
        }
    }

    /// <summary>
    /// Cases are checked top-down, so each score gets the first bound it meets, e.g. 8.5 gets the
    /// second emoji, and anything below 3, including 0, gets the last.
    /// </summary>
    private string GetEmojiForScore(double score)
    {
        return score switch
        {
            >= 9 => "🤩", // Amazing
            >= 8 => "😍", // Love it
            >= 7 => "😊", // Happy
            >= 6 => "🙂", // Good
            >= 5 => "😐", // Okay
            >= 4 => "😕", // Meh
            >= 3 => "😟", // Worried
            _ => "😢" // Needs improvement
        };
    }

    private void UpdateOverallEmoji(double score)
    {
        OverallEmojiLabel.Text = GetEmojiForScore(score);
    }

    /// <summary>
    /// Same descending bands as the emoji, except that everything below 4 shares one message.
    /// </summary>
    private void UpdateVibeMessage(double score)
    {
        VibeMessageLabel.Text = score switch
        {
            >= 9 => "You're absolutely crushing it! 🔥",
            >= 8 => "Amazing vibes all around! ✨",
            >= 7 => "You're doing great! Keep it up! 💪",
            >= 6 => "Pretty good! Room to grow! 🌱",
            >= 5 => "You're on the right track! 🛤️",
            >= 4 => "Keep pushing, you got this! 💪",
            _ => "Every journey starts somewhere! 🌟"
        };
    }

    /// <summary>
    /// Each toggle flips its content's visibility and sets the arrow to ▼ when shown and ▶ when
    /// hidden.
    /// </summary>
    private void OnComparisonToggleTapped(object? sender, EventArgs e)
    {
        ComparisonContent.IsVisible = !ComparisonContent.IsVisible;
        ComparisonToggleIcon.Text = ComparisonContent.IsVisible ? "▼" : "▶";
    }

    private void OnOverallComparisonToggleTapped(object? sender, EventArgs e)
    {
        OverallComparisonContent.IsVisible = !OverallComparisonContent.IsVisible;
        OverallComparisonToggleIcon.Text = OverallComparisonContent.IsVisible ? "▼" : "▶";
    }

    private void OnTrendsToggleTapped(object? sender, EventArgs e)
    {
        TrendsContent.IsVisible = !TrendsContent.IsVisible;
        TrendsToggleIcon.Text = TrendsContent.IsVisible ? "▼" : "▶";
    }

    private void OnBreakdownToggleTapped(object? sender, EventArgs e)
    {
        RatingBreakdownContainer.IsVisible = !RatingBreakdownContainer.IsVisible;
        BreakdownToggleIcon.Text = RatingBreakdownContainer.IsVisible ? "▼" : "▶";
    }

    // DTOs for type safety
    private class RatingComparisonDto
    {
        public FlexibleRatingDto? UserRating { get; set; }
        public SelfRatingDto? SelfRating { get; set; }
        /// <summary>
        /// Initialized so that a response without this member still has an empty average with zero
        /// ratings.
        /// </summary>
        public FlexibleAverageRatingDto AverageRating { get; set; } = new();
    }

    private class FlexibleRatingDto
    {
        public int Id { get; set; }
        public int RaterId { get; set; }
        public int RatedUserId { get; set; }
        public DateTime CreatedAt { get; set; }
        public Dictionary<string, RatingDetailDto> Ratings { get; set; } = new();
    }

    private class SelfRatingDto
    {
        public int Id { get; set; }
        public int UserId { get; set; }
        public bool IsCurrent { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
        /// <summary>
        /// Self values as a list, matched to categories by CategoryId; Value is an integer score.
        /// </summary>
        public List<RatingValueDto> Ratings { get; set; } = new();
    }
    
    private class RatingValueDto
    {
        public int CategoryId { get; set; }
        public int Value { get; set; }
    }

    private class RatingDetailDto
    {
        public int CategoryId { get; set; }
        public string CategoryName { get; set; } = string.Empty;
        public int Value { get; set; }
        public string? Emoji { get; set; }
        public string? Color { get; set; }
    }

    private class FlexibleAverageRatingDto
    {
        public int TotalRatings { get; set; }
        /// <summary>
        /// Keyed by category name; UpdateUI looks entries up by RatingCategory.Name.
        /// </summary>
        public Dictionary<string, AverageRatingDetailDto> Ratings { get; set; } = new();
    }

    private class AverageRatingDetailDto
    {
        public int CategoryId { get; set; }
        public string CategoryName { get; set; } = string.Empty;
        public double AverageValue { get; set; }
        public string? Emoji { get; set; }
        public string? Color { get; set; }
    }
    
    /// <summary>
    /// One point of the trend chart; Date is set, but only Score is used when drawing.
    /// </summary>
    private class TrendPoint
    {
        public DateTime Date { get; set; }
        public double Score { get; set; }
    }
}
