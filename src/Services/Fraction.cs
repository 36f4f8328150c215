using System.Numerics;
using System.Text.RegularExpressions;

namespace Lupa.Services;

/// <summary>
/// An exact fraction, always reduced, with a positive denominator.
/// </summary>
public sealed class Fraction
{
    private static readonly Regex DecimalPattern = new(@"^([+-]?)(\d*)(?:\.(\d*))?$");

    public BigInteger Numerator { get; }

    public BigInteger Denominator { get; }

    public Fraction(BigInteger numerator, BigInteger denominator)
    {
        if (denominator.IsZero)
            throw new MathException("Знаменатель не может быть нулём");
        // gcd(0, d) is d, so zero becomes 0/1. A negative denominator hands its sign to the numerator.
        var gcd = BigInteger.GreatestCommonDivisor(numerator, denominator) * denominator.Sign;
        Numerator = numerator / gcd;
        Denominator = denominator / gcd;
    }

    public bool IsInteger => Denominator.IsOne;

    /// <summary>
    /// The sign of the whole part is the sign of the whole number: −1 1/2 is −3/2.
    /// </summary>
    public static Fraction FromMixed(BigInteger whole, BigInteger numerator, BigInteger denominator)
    {
        var value = new Fraction(BigInteger.Abs(whole), 1) + new Fraction(numerator, denominator);
        return whole.Sign < 0 ? -value : value;
    }

    /// <summary>
    /// "0,75" gives 3/4, "-1.5" gives −3/2, "−2" gives −2.
    /// </summary>
    public static Fraction FromDecimal(string text)
    {
        text = text.Trim().Replace('−', '-').Replace(',', '.');
        if (text.Length == 0)
            throw new MathException("Введи десятичную дробь, например 0,75");
        var match = DecimalPattern.Match(text);
        var whole = match.Groups[2].Value;
        var tail = match.Groups[3].Value;
        if (!match.Success || whole.Length + tail.Length == 0)
            throw new MathException("Это не десятичная дробь");
        var value = new Fraction(BigInteger.Parse(whole + tail), BigInteger.Pow(10, tail.Length));
        return match.Groups[1].Value == "-" ? -value : value;
    }

    /// <summary>
    /// 7/2 gives "3 1/2"; a proper fraction or a whole number is written as ToString.
    /// </summary>
    public string ToMixedString()
    {
        var whole = BigInteger.Divide(BigInteger.Abs(Numerator), Denominator);
        if (whole.IsZero || IsInteger)
            return ToString();
        var sign = Numerator.Sign < 0 ? "−" : "";
        return $"{sign}{whole} {BigInteger.Abs(Numerator) - whole * Denominator}/{Denominator}";
    }

    public double ToDouble() => (double)Numerator / (double)Denominator;

    /// <summary>
    /// "7/2", "4", "−1/3": the minus is the one the views show.
    /// </summary>
    public override string ToString()
    {
        var sign = Numerator.Sign < 0 ? "−" : "";
        var numerator = BigInteger.Abs(Numerator);
        return IsInteger ? $"{sign}{numerator}" : $"{sign}{numerator}/{Denominator}";
    }

    public static Fraction operator -(Fraction a) => new(-a.Numerator, a.Denominator);

    public static Fraction operator +(Fraction a, Fraction b) =>
        new(a.Numerator * b.Denominator + b.Numerator * a.Denominator, a.Denominator * b.Denominator);

    public static Fraction operator -(Fraction a, Fraction b) => a + -b;

    public static Fraction operator *(Fraction a, Fraction b) =>
        new(a.Numerator * b.Numerator, a.Denominator * b.Denominator);

    public static Fraction operator /(Fraction a, Fraction b) =>
        b.Numerator.IsZero ? throw new MathException("На ноль делить нельзя") : new(a.Numerator * b.Denominator, a.Denominator * b.Numerator);
}
