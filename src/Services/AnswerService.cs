using System.Net.Http;
using System.Text.Json;
using System.Windows.Media.Imaging;

namespace Lupa.Services;

// What we send. Context is the part of the screen around the selected area.
public sealed record AnswerRequest(
    AnswerMode Mode,
    string Question,
    BitmapSource? Image,
    string? Context = null,
    IReadOnlyList<ChatMessage>? History = null)
{
    public bool HasImage => Image is not null;
}

/// <summary>
/// TokensLeft is null when the answer carries no remaining count.
/// </summary>
public sealed record Answer(string Text, int? TokensLeft = null);

// Limit, withdrawn key, no server — anything that hinders the answer.
public sealed class AnswerException(string title, string message, bool isLimit = false) : Exception(message)
{
    public string Title { get; } = title;
    public bool IsLimit { get; } = isLimit;
}

public static class AnswerModes
{
    /// <summary>
    /// Any other mode gets an empty title.
    /// </summary>
    public static string Title(AnswerMode mode) => mode switch
    {
        AnswerMode.Solve => "Реши задачу",
        AnswerMode.Example => "Пример",
        AnswerMode.Hint => "Подсказка",
        AnswerMode.Check => "Проверь меня",
        AnswerMode.Simpler => "Объясни проще",
        _ => "",
    };
}
