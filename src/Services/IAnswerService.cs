namespace Lupa.Services;

/// <summary>Режимы ответа.</summary>
public enum AnswerMode
{
    /// <summary>
    /// Explicit numbers keep each mode's value fixed even if members get reordered.
    /// </summary>
    Solve = 0,    // Решить до конца с понятными шагами
    Example = 1,  // Решить очень похожий пример
    Hint = 2,     // Подсказка следующего шага
    Check = 3,    // Проверить моё решение
    Simpler = 4   // Объясни проще
}

public interface IAnswerService
{
    Task<Answer> AskAsync(AnswerRequest request, CancellationToken ct = default);
}
