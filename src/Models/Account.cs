using System.Text.Json.Serialization;

namespace Lupa.Models;

/// <summary>
/// The signed-in account as the server last described it, kept inside session.json.
/// </summary>
public sealed class Account
{
    public string Id { get; set; } = "";

    public string Email { get; set; } = "";

    public string Name { get; set; } = "";

    public string PlanId { get; set; } = Plan.Free.Id;

    public DateTime? PlanEndsAt { get; set; }

    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// The "yyyy-MM-dd" day UsedToday was counted on.
    /// </summary>
    public string? UsageDate { get; set; }

    public int UsedToday { get; set; }

    [JsonIgnore]
    public Plan CurrentPlan => Plan.ById(PlanId);

    /// <summary>
    /// "Маша Петрова" gives "МП", a single word gives one letter.
    /// </summary>
    [JsonIgnore]
    public string Initials => string.Concat(Name
        .Split(' ', StringSplitOptions.RemoveEmptyEntries)
        .Take(2)
        .Select(word => char.ToUpper(word[0])));

    [JsonIgnore]
    public string Subtitle => $"С нами с {CreatedAt.ToLocalTime():dd.MM.yyyy}";
}
