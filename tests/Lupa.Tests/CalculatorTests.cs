/*
 * Checks that Calculator.Evaluate computes expressions to within 10 decimal places, that it
 * rejects bad ones with a given MathException message, and how Calculator.Format writes numbers.
 */
using Lupa.Services;

namespace Lupa.Tests;

public class CalculatorTests
{
    /// <summary>
    /// The cases pin the parser's rules: "-2^2" is 4, so the minus binds before the power; "2^3^2"
    /// is 2^9 = 512, so powers group from the right; sin takes degrees; an unclosed bracket is
    /// closed at the end; a comma is a decimal point and ":" divides.
    /// </summary>
    [Theory]
    [InlineData("2+2×2", 6)]
    [InlineData("2(3+4)", 14)]
    [InlineData("-2^2", 4)]
    [InlineData("2^3^2", 512)]
    [InlineData("50%", 0.5)]
    [InlineData("√9 + sin30", 3.5)]
    [InlineData("2,5 : 5", 0.5)]
    [InlineData("(1+2", 3)]
    public void Evaluates(string expression, double expected) =>
        Assert.Equal(expected, Calculator.Evaluate(expression), 10);

    [Theory]
    [InlineData("1/0", "На ноль делить нельзя")]
    [InlineData("√(-4)", "Корень из отрицательного числа")]
    [InlineData("ln0", "Логарифм только от положительного")]
    [InlineData("tan90", "tg 90° не существует")]
    [InlineData("foo(2)", "Не знаю функцию «foo»")]
    [InlineData("2+", "Допиши выражение")]
    [InlineData("(2)3", "Проверь выражение")]
    [InlineData("1.2.3", "Лишняя запятая")]
    [InlineData("(-8)^(1/3)", "Не определено")]
    public void Rejects(string expression, string message) =>
        Assert.Equal(message, Assert.Throws<MathException>(() => Calculator.Evaluate(expression)).Message);

    [Fact]
    public void Formats()
    {
        // Digit groups are split by spaces and the decimal point is a comma.
        Assert.Equal("1 234 567,5", Calculator.Format(1234567.5));
        // A tiny negative rounding leftover must print as 0, as must tan45's inexact result print
        // as 1.
        Assert.Equal("0", Calculator.Format(-2e-16));
        Assert.Equal("1", Calculator.Format(Calculator.Evaluate("tan45")));
    }
}
