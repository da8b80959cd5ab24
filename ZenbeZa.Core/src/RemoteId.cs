/*
 * Builds and checks nine-digit identifiers with a nonzero first digit and a final Luhn check digit
 * over the first eight; spaces and hyphens are stripped before validation and formatting.
 */
using System.Text.RegularExpressions;

namespace ZenbeZa.Core;

public static partial class RemoteId
{
    public const int Length = 9;

    /// <summary>Luhn check digit for the given payload digits.</summary>
    public static int LuhnCheckDigit(string payload)
    {
        var sum = 0;
        var doubleIt = true; // rightmost payload digit is doubled
        for (var i = payload.Length - 1; i >= 0; i--)
        {
            var d = payload[i] - '0';
            if (doubleIt) { d *= 2; if (d > 9) d -= 9; }
            sum += d;
            doubleIt = !doubleIt;
        }
        // The outer modulo turns a sum already divisible by ten into 0 rather than 10; for payload
        // "1", the sum is 2 and the digit is 8.
        return (10 - sum % 10) % 10;
    }

    public static string Normalize(string input) => SeparatorRegex().Replace(input ?? "", "");

    public static bool IsValid(string input)
    {
        var n = Normalize(input);
        // Short-circuiting keeps the slices in range, since the Luhn check runs only after the
        // pattern guarantees nine digits.
        return FormatRegex().IsMatch(n) && LuhnCheckDigit(n[..8]) == n[8] - '0';
    }

    public static string Generate()
    {
        Span<char> buf = stackalloc char[Length];
        // The lead digit is drawn from 1–9 so the result passes FormatRegex.
        buf[0] = (char)('0' + System.Security.Cryptography.RandomNumberGenerator.GetInt32(1, 10));
        for (var i = 1; i < 8; i++) buf[i] = (char)('0' + System.Security.Cryptography.RandomNumberGenerator.GetInt32(0, 10));
        var body = new string(buf[..8]);
        return body + LuhnCheckDigit(body);
    }

    /// <summary>Display formatting: XXX XXX XXX.</summary>
    public static string Format(string id)
    {
        var n = Normalize(id);
        return n.Length == Length ? $"{n[..3]} {n[3..6]} {n[6..]}" : n;
    }

    [GeneratedRegex(@"^[1-9][0-9]{8}$")]
    private static partial Regex FormatRegex();

    [GeneratedRegex(@"[\s-]")]
    private static partial Regex SeparatorRegex();
}
