using System.Numerics;

namespace Lupa.Services;

/// <summary>
/// Solutions written out line by line, as a student writes them in the exercise book. The lines use
/// the light markup of AnswerRenderer: "#" for a heading, "**" for the answer.
/// </summary>
public static class StepSolver
{
    public static (Fraction Answer, string Steps) Fractions(Fraction a, Fraction b, FractionOp op)
    {
        var lines = new List<string>();
        Fraction answer;
        switch (op)
        {
            case FractionOp.Add:
            case FractionOp.Subtract:
                var sign = op == FractionOp.Add ? "+" : "−";
                lines.Add(op == FractionOp.Add ? "# Сложение дробей" : "# Вычитание дробей");
                // The least common multiple of the denominators: 1/4 + 1/6 is taken over 12.
                var common = a.Denominator / BigInteger.GreatestCommonDivisor(a.Denominator, b.Denominator) * b.Denominator;
                var left = a.Numerator * (common / a.Denominator);
                var right = b.Numerator * (common / b.Denominator);
                var sum = op == FractionOp.Add ? left + right : left - right;
                lines.Add($"Общий знаменатель: {common}");
                lines.Add($"{Paren(a)} {sign} {Paren(b)} = {Raw(left, common)} {sign} {Paren(right, common)} = {Raw(sum, common)}");
                answer = new Fraction(sum, common);
                Reduce(lines, sum, common, answer);
                break;
            case FractionOp.Multiply:
            case FractionOp.Divide:
                lines.Add(op == FractionOp.Multiply ? "# Умножение дробей" : "# Деление дробей");
                if (op == FractionOp.Divide)
                {
                    if (b.Numerator.IsZero)
                        throw new MathException("На ноль делить нельзя");
                    var flipped = new Fraction(b.Denominator, b.Numerator);
                    lines.Add($"Делить на дробь — значит умножить на перевёрнутую: {Paren(a)} ÷ {Paren(b)} = {Paren(a)} × {Paren(flipped)}");
                    b = flipped;
                }
                var numerator = a.Numerator * b.Numerator;
                var denominator = a.Denominator * b.Denominator;
                lines.Add($"Числитель на числитель, знаменатель на знаменатель: {Paren(a)} × {Paren(b)} = {Raw(numerator, denominator)}");
                answer = new Fraction(numerator, denominator);
                Reduce(lines, numerator, denominator, answer);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(op));
        }
        lines.Add(answer.IsInteger || BigInteger.Abs(answer.Numerator) < answer.Denominator
            ? $"**Ответ: {answer}**"
            : $"**Ответ: {answer} = {answer.ToMixedString()}**");
        return (answer, string.Join("\n", lines));
    }

    /// <summary>ax + b = c.</summary>
    public static string Linear(double a, double b, double c)
    {
        var lines = new List<string>
        {
            "# Линейное уравнение",
            $"{N(a)}x {Signed(b)} = {N(c)}",
            $"Переносим {N(b)} вправо с противоположным знаком: {N(a)}x = {N(c)} {Signed(-b)}",
            $"{N(a)}x = {N(c - b)}",
        };
        if (a == 0)
        {
            // 0·x = 0 holds for every x, 0·x = 5 for none.
            lines.Add(c - b == 0 ? "**Ответ: x — любое число**" : "**Ответ: корней нет**");
            return string.Join("\n", lines);
        }
        lines.Add($"Делим обе части на {N(a)}: x = {N(c - b)} : {Paren(a)}");
        lines.Add($"**Ответ: x = {N((c - b) / a)}**");
        return string.Join("\n", lines);
    }

    /// <summary>ax² + bx + c = 0, through the discriminant.</summary>
    public static string Quadratic(double a, double b, double c)
    {
        if (a == 0)
            throw new MathException("При a = 0 уравнение не квадратное — реши его как линейное");
        var d = b * b - 4 * a * c;
        // Float noise such as 6.9E-18 would turn one root into two.
        if (Math.Abs(d) < 1e-12)
            d = 0;
        var lines = new List<string>
        {
            "# Квадратное уравнение",
            $"{N(a)}x² {Signed(b)}x {Signed(c)} = 0",
            $"D = b² − 4ac = {Paren(b)}² − 4 · {Paren(a)} · {Paren(c)} = {N(d)}",
        };
        if (d > 0)
        {
            var root = Math.Sqrt(d);
            var (x1, x2) = ((-b + root) / (2 * a), (-b - root) / (2 * a));
            lines.Add("D > 0 — два корня");
            lines.Add($"x₁ = (−b + √D) / 2a = ({N(-b)} + {N(root)}) / {Paren(2 * a)} = {N(x1)}");
            lines.Add($"x₂ = (−b − √D) / 2a = ({N(-b)} − {N(root)}) / {Paren(2 * a)} = {N(x2)}");
            lines.Add($"**Ответ: x₁ = {N(x1)}, x₂ = {N(x2)}**");
        }
        else if (d == 0)
        {
            lines.Add("D = 0 — один корень");
            var x = -b / (2 * a);
            lines.Add($"x = −b / 2a = {N(-b)} / {Paren(2 * a)} = {N(x)}");
            lines.Add($"**Ответ: x = {N(x)}**");
        }
        else
        {
            lines.Add("D < 0 — действительных корней нет");
            lines.Add("**Ответ: корней нет**");
        }
        return string.Join("\n", lines);
    }

    private static void Reduce(List<string> lines, BigInteger numerator, BigInteger denominator, Fraction answer)
    {
        if (answer.Numerator != numerator || answer.Denominator != denominator)
            lines.Add($"Сокращаем: {Raw(numerator, denominator)} = {answer}");
    }

    /// <summary>An unreduced n/d, the way it stands before reducing.</summary>
    private static string Raw(BigInteger numerator, BigInteger denominator) =>
        (numerator.Sign < 0 ? "−" : "") + BigInteger.Abs(numerator) + (denominator.IsOne ? "" : $"/{denominator}");

    private static string Paren(BigInteger numerator, BigInteger denominator) =>
        numerator.Sign < 0 ? $"({Raw(numerator, denominator)})" : Raw(numerator, denominator);

    private static string Paren(Fraction value) => Paren(value.Numerator, value.Denominator);

    private static string N(double value) => Calculator.Format(value).Replace("-", "−");

    private static string Paren(double value) => value < 0 ? $"({N(value)})" : N(value);

    /// <summary>"+ 3" or "− 3", so that "2x + −3" reads "2x − 3".</summary>
    private static string Signed(double value) => value < 0 ? $"− {N(-value)}" : $"+ {N(value)}";
}
