/*
 * Evaluates a typed arithmetic expression to a double and formats results in Russian number style.
 * Evaluate first rewrites typographic symbols, decimal commas and spaces into compact ASCII. A
 * recursive-descent Parser then walks that string with one shared cursor. Each level handles one
 * precedence tier and calls the next tighter one: sums, products, powers, signs and percents, then
 * numbers, brackets, constants and functions. User-facing failures are raised as MathException
 * with a readable message.
 */
using System.Globalization;

namespace Lupa.Services;

/// <summary>
/// Калькулятор выражений: разбор вручную рекурсивным спуском. Углы — в градусах,
/// есть проценты, степени, √, π и несколько функций.
/// </summary>
public static class Calculator
{
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>
    /// ExpectEnd rejects leftover input, so "2)" fails instead of giving 2. NaN (for example a
    /// negative base to a fractional power) and infinity (such as 10^400) become errors rather than
    /// being returned.
    /// </summary>
    public static double Evaluate(string expression)
    {
        var parser = new Parser(Normalize(expression));
        var result = parser.ParseExpression();
        parser.ExpectEnd();

        if (double.IsNaN(result))
            throw new MathException("Не определено");
        if (double.IsInfinity(result))
            throw new MathException("Слишком большое число");

        return result;
    }

    public static string Format(double value)
    {
        // For example, sin 180 comes out near 1.2e-16 and is shown as 0.
        if (Math.Abs(value) < 1e-12)
            return "0"; // арифметика даёт -0,0000000000000002

        // Very large or very small magnitudes use scientific notation with up to six fractional
        // digits, so 1.5e20 prints as 1,5E+20. Other values are rounded to ten decimals and
        // grouped, so 1234567.5 prints as 1 234 567,5.
        if (Math.Abs(value) >= 1e15 || Math.Abs(value) < 1e-6)
            return value.ToString("0.######E+0", Ru);

        return Math.Round(value, 10).ToString("#,##0.##########", Ru).Replace('\u00A0', ' ');
    }

    /// <summary>
    /// Spaces are stripped and commas become dots, so formatted output such as "1 234,5" reads back
    /// as 1234.5. In the same way "1,2,3" becomes "1.2.3", which ParseNumber rejects.
    /// </summary>
    private static string Normalize(string s) => s
        .Replace('×', '*').Replace('·', '*').Replace('÷', '/').Replace('−', '-').Replace(':', '/')
        .Replace(',', '.').Replace("²", "^2").Replace("³", "^3").Replace(" ", "").Replace("\u00A0", "");

    /// <summary>
    /// The cursor _pos only moves forward. Each Parse method consumes its part of text and leaves
    /// _pos on the first character it did not use.
    /// </summary>
    private sealed class Parser(string text)
    {
        private int _pos = 0;

        public void ExpectEnd()
        {
            if (_pos < text.Length)
                throw new MathException("Проверь выражение");
        }

        // сложение/вычитание
        public double ParseExpression()
        {
            var value = ParseTerm();
            // This loop gives left associativity: 10-3-2 is (10-3)-2 = 5.
            while (_pos < text.Length)
            {
                var c = text[_pos];
                if (c == '+')
                {
                    _pos++;
                    value += ParseTerm();
                }
                else if (c == '-')
                {
                    _pos++;
                    value -= ParseTerm();
                }
                else break;
            }
            return value;
        }

        // умножение/деление и неявное умножение перед скобкой или именем (2(3+4), 2pi)
        private double ParseTerm()
        {
            var value = ParseFactor();
            while (_pos < text.Length)
            {
                var c = text[_pos];
                if (c == '*') { _pos++; value *= ParseFactor(); continue; }
                if (c == '/')
                {
                    _pos++;
                    var divisor = ParseFactor();
                    // The zero divisor is caught before dividing, so 1/(2-2) reports a division
                    // error instead of producing infinity.
                    if (divisor == 0) throw new MathException("На ноль делить нельзя");
                    value /= divisor;
                    continue;
                }
                // A bracket, letter, π or √ right after an operand multiplies, so 2(3+4) is 14 and
                // 2√9 is 6. A digit does not, so "(2)3" stops here and fails in ExpectEnd.
                if (c == '(' || char.IsLetter(c) || c == 'π' || c == '√')
                {
                    value *= ParseFactor();
                    continue;
                }
                break;
            }
            return value;
        }

        // возведение в степень, справа налево
        private double ParseFactor()
        {
            var value = ParseUnary();
            if (_pos >= text.Length || text[_pos] != '^') return value;

            _pos++;
            // Recursing for the exponent makes 2^3^2 equal 2^9 = 512. Because the exponent starts
            // at ParseUnary, 2^-1 is 0.5.
            return Math.Pow(value, ParseFactor());
        }

        // знаки и проценты: 50% это 50/100
        private double ParseUnary()
        {
            if (_pos < text.Length && text[_pos] == '-') { _pos++; return -ParseUnary(); }
            if (_pos < text.Length && text[_pos] == '+') { _pos++; return ParseUnary(); }

            var value = ParsePrimary();
            // Each % divides the operand alone by 100 again, so 200+10% is 200.1 and 50%% is
            // 0.005.
            while (_pos < text.Length && text[_pos] == '%')
            {
                _pos++;
                value /= 100;
            }
            return value;
        }

        private double ParsePrimary()
        {
            if (_pos >= text.Length)
                throw new MathException("Допиши выражение");

            var c = text[_pos];

            if (c == '(')
            {
                _pos++;
                var inner = ParseExpression();
                // A missing closing bracket is tolerated, so "(2+3" gives 5.
                if (_pos < text.Length && text[_pos] == ')') _pos++;
                return inner;
            }
            if (c == '√') { _pos++; return Sqrt(ParseUnary()); }
            if (c == 'π') { _pos++; return Math.PI; }

            if (char.IsDigit(c) || c == '.') return ParseNumber();

            if (char.IsLetter(c))
            {
                var start = _pos;
                while (_pos < text.Length && char.IsLetter(text[_pos])) _pos++;
                // Names match case-insensitively. pi and e are constants; any other name is a
                // function.
                var name = text[start.._pos].ToLowerInvariant();

                switch (name)
                {
                    case "pi": return Math.PI;
                    case "e": return Math.E;
                }

                // The argument is only a unary operand, so sin30^2 is (sin 30)^2 = 0.25 and
                // sin30+1 is 1.5.
                var arg = ParseUnary();
                return name switch
                {
                    "sin" => Math.Sin(arg * Math.PI / 180),
                    "cos" => Math.Cos(arg * Math.PI / 180),
                    "tan" or "tg" => Tan(arg),
                    "sqrt" => Sqrt(arg),
                    "ln" => Log(arg, Math.Log),
                    "log" or "lg" => Log(arg, Math.Log10),
                    "abs" => Math.Abs(arg),
                    _ => throw new MathException($"Не знаю функцию «{name}»")
                };
            }

            throw new MathException("Проверь выражение");
        }

        private double ParseNumber()
        {
            var start = _pos;
            while (_pos < text.Length && (char.IsDigit(text[_pos]) || text[_pos] == '.')) _pos++;

            // Runs like "." or "1.2.3" fail here and are reported as an extra comma, because
            // Normalize turned the typed commas into dots.
            if (!double.TryParse(text[start.._pos], NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                throw new MathException("Лишняя запятая");

            return value;
        }

        private static double Sqrt(double x) =>
            x < 0 ? throw new MathException("Корень из отрицательного числа") : Math.Sqrt(x);

        private static double Log(double x, Func<double, double> log) =>
            x <= 0 ? throw new MathException("Логарифм только от положительного") : log(x);

        /// <summary>
        /// IEEERemainder maps degrees-90 into [-90, 90]. So 270 gives 0 and is rejected, while 45
        /// gives -45. The 1e-9 tolerance also rejects 90.0000000001.
        /// </summary>
        private static double Tan(double degrees)
        {
            // 90°, 270°, 450°… — тангенс не определён
            if (Math.Abs(Math.IEEERemainder(degrees - 90, 180)) < 1e-9)
                throw new MathException("tg 90° не существует");

            return Math.Tan(degrees * Math.PI / 180);
        }
    }
}
