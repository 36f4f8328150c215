namespace Lupa.Services;

/// <summary>Операции режима «Дроби».</summary>
public enum FractionOp
{
    /// <summary>
    /// No explicit values here, so reordering members changes their numbers.
    /// </summary>
    Add,
    Subtract,
    Multiply,
    Divide
}
