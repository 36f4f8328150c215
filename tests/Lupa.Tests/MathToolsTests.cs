/*
 * Checks StepSolver's step-by-step fraction, linear and quadratic solutions and Fraction's
 * conversions, comparing the answers and some of the steps' text with what must appear in them.
 */
using Lupa.Services;

namespace Lupa.Tests;

public class MathToolsTests
{
    [Theory]
    [InlineData(FractionOp.Add, "5/6", "Общий знаменатель: 6")]
    [InlineData(FractionOp.Subtract, "1/6", "1/2 − 1/3 = 3/6 − 2/6 = 1/6")]
    [InlineData(FractionOp.Multiply, "1/6", "1/2 × 1/3 = 1/6")]
    [InlineData(FractionOp.Divide, "3/2", "1/2 ÷ 1/3 = 1/2 × 3")]
    public void SolvesFractionsWithSteps(FractionOp op, string answer, string step)
    {
        // FromMixed takes the whole part, numerator and denominator, so these are 1/2 and 1/3.
        var (result, steps) = StepSolver.Fractions(Fraction.FromMixed(0, 1, 2), Fraction.FromMixed(0, 1, 3), op);
        Assert.Equal(answer, result.ToString());
        Assert.Contains(step, steps);
        // The steps end with the closing bold marks of the answer line.
        Assert.EndsWith("**", steps);
    }

    [Fact]
    public void ReducesAndWritesMixedNumbers()
    {
        // −1 1/2 × (−1/4) = −3/2 × (−1/4) = 3/8.
        var (result, steps) = StepSolver.Fractions(Fraction.FromMixed(-1, 1, 2), Fraction.FromMixed(0, -1, 4), FractionOp.Multiply);
        Assert.Equal("3/8", result.ToString());
        // 1 3/4 + 1 3/4 = 7/4 + 7/4 = 14/4, reduced to 7/2 and written mixed as 3 1/2.
        var (sum, sumSteps) = StepSolver.Fractions(Fraction.FromMixed(1, 3, 4), Fraction.FromMixed(1, 3, 4), FractionOp.Add);
        Assert.Equal("7/2", sum.ToString());
        Assert.Equal("3 1/2", sum.ToMixedString());
        Assert.Contains("Сокращаем: 14/4 = 7/2", sumSteps);
        Assert.Contains("**Ответ: 7/2 = 3 1/2**", sumSteps);
    }

    [Fact]
    public void RejectsZeroDenominatorAndDivisionByZero()
    {
        Assert.Throws<MathException>(() => Fraction.FromMixed(1, 1, 0));
        var zero = Fraction.FromMixed(0, 0, 1);
        // 0 0/1 is zero, so dividing 1 by it must fail with the division message.
        var error = Assert.Throws<MathException>(() => StepSolver.Fractions(Fraction.FromMixed(1, 0, 1), zero, FractionOp.Divide));
        Assert.Equal("На ноль делить нельзя", error.Message);
    }

    /// <summary>
    /// A comma or dot, an ASCII minus or "−" and surrounding spaces are all accepted; 2.50 becomes
    /// 5/2, and a negative result is written with "−".
    /// </summary>
    [Theory]
    [InlineData("0,75", "3/4")]
    [InlineData("-1.5", "−3/2")]
    [InlineData("−2", "−2")]
    [InlineData(" 2.50 ", "5/2")]
    public void TurnsDecimalsIntoFractions(string text, string expected) =>
        Assert.Equal(expected, Fraction.FromDecimal(text).ToString());

    /// <summary>
    /// Each input must be refused with a non-empty message.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("1,2,3")]
    [InlineData("abc")]
    [InlineData("-")]
    public void RejectsWhatIsNotADecimal(string text) =>
        Assert.False(string.IsNullOrEmpty(Assert.Throws<MathException>(() => Fraction.FromDecimal(text)).Message));

    [Fact]
    public void SolvesLinearEquations()
    {
        // Linear(a, b, c) solves ax + b = c: 2x − 3 = 5 gives x = 4.
        Assert.EndsWith("**Ответ: x = 4**", StepSolver.Linear(2, -3, 5));
        Assert.Contains("2x − 3 = 5", StepSolver.Linear(2, -3, 5));
        // With a = 0, 1 = 5 has no solution, while 5 = 5 holds for any x.
        Assert.EndsWith("**Ответ: корней нет**", StepSolver.Linear(0, 1, 5));
        Assert.EndsWith("**Ответ: x — любое число**", StepSolver.Linear(0, 5, 5));
    }

    [Fact]
    public void SolvesQuadraticEquations()
    {
        // x² − 5x + 6 has D = 25 − 24 = 1, so the roots are (5 ± 1) / 2 = 3 and 2.
        Assert.EndsWith("**Ответ: x₁ = 3, x₂ = 2**", StepSolver.Quadratic(1, -5, 6));
        Assert.Contains("D = b² − 4ac = (−5)² − 4 · 1 · 6 = 1", StepSolver.Quadratic(1, -5, 6));
        Assert.EndsWith("**Ответ: x = −1**", StepSolver.Quadratic(1, 2, 1));
        // The same equation times 0.1 must still give the single root −1.
        Assert.EndsWith("**Ответ: x = −1**", StepSolver.Quadratic(0.1, 0.2, 0.1));
        Assert.EndsWith("**Ответ: корней нет**", StepSolver.Quadratic(1, 0, 1));
        // With a = 0 the equation isn't quadratic and must be refused.
        Assert.Contains("не квадратное", Assert.Throws<MathException>(() => StepSolver.Quadratic(0, 2, 1)).Message);
    }
}
