/*
 * Defines the fixed set of tariff plans as static instances holding price, daily token allowance
 * and profile count. All lists them for display, ById resolves a stored id to a plan, and
 * PriceText formats the price for display.
 */
namespace Lupa.Models;

/// <summary>Тарифный план.</summary>
public sealed record Plan(
    string Id,
    string Name,
    int PriceRub,
    int DailyTokens,
    int Profiles,
    string Tagline,
    string[] Features,
    bool IsPopular = false)
{
    public static readonly Plan Free = new("free", "Бесплатный", 0, 6000, 1,
        "Попробовать Лупу",
        new[] { "6 000 токенов в день — примерно 4–6 задач", "Все 4 режима", "Скриншот по Ctrl+Shift+Q" });

    public static readonly Plan Start = new("start", "Старт", 199, 55000, 1,
        "Для домашки каждый день",
        new[] { "55 000 токенов в день — примерно 35–55 задач", "Все 4 режима", "История решений" });

    /// <summary>
    /// Pro is the only plan with IsPopular set.
    /// </summary>
    public static readonly Plan Pro = new("pro", "Про", 449, 140000, 1,
        "Для подготовки к контрольным и экзаменам",
        new[] { "140 000 токенов в день — примерно 90–140 задач", "Все 4 режима", "История решений" },
        IsPopular: true);

    public static readonly Plan Family = new("family", "Семья", 799, 85000, 3,
        "Один платёж за всех детей",
        new[] { "3 профиля", "85 000 токенов в день каждому", "Все 4 режима" });

    /// <summary>
    /// ByID searches in this order, Free, Start, Pro, Family, and takes the first match.
    /// </summary>
    public static IReadOnlyList<Plan> All { get; } = new[] { Free, Start, Pro, Family };

    /// <summary>
    /// An unknown id such as "premium" yields Free instead of null.
    /// </summary>
    public static Plan ById(string id) => All.FirstOrDefault(p => p.Id == id) ?? Free;

    /// <summary>
    /// Start gives "199 ₽/мес", while a zero price drops the monthly suffix.
    /// </summary>
    public string PriceText => PriceRub == 0 ? "0 ₽" : $"{PriceRub} ₽/мес";
}
