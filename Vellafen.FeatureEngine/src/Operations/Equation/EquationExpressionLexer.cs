namespace Vellafen.FeatureEngine.Operations.Equation;

/// <summary>
/// Coarse classification of a token inside a SolidWorks equation expression.
/// </summary>
public enum EquationTokenKind
{
    /// <summary>A numeral, with or without a decimal point, with or without a trailing unit suffix (50mm, 1.02in).</summary>
    Number = 1,

    /// <summary>An identifier like D1@Sketch1 or Width: a dimension full-name or a global variable.</summary>
    Identifier = 2,

    /// <summary>A quoted reference such as "Width" or "D1@Sketch1", with the quotes attached.</summary>
    Quoted = 0,

    /// <summary>An operator or punctuation character that is not part of a number, identifier or quote, or a reserved word.</summary>
    Symbol = 4,

    /// <summary>A call such as sqr(...) or sin(...): an identifier followed, after optional whitespace, by an opening parenthesis.</summary>
    Function = 3,
}

/// <summary>
/// One token, paired with the exact source characters it was cut from so a dependency report can name what it found.
/// </summary>
/// <param name="Kind">What sort of token this is.</param>
/// <param name="Text">The original source characters; a number token carries its unit suffix glued on.</param>
public readonly record struct EquationToken(EquationTokenKind Kind, string Text);

/// <summary>
/// Splits a SolidWorks equation expression into tokens.
///
/// This is deliberately small rather than a grammar: it only needs to tell which names an expression references.
/// </summary>
public static class EquationExpressionLexer
{
    /// <summary>SolidWorks measurement suffixes that may follow a number after a space; matched case-insensitively.</summary>
    private static readonly HashSet<string> UnitSuffixes = new(StringComparer.OrdinalIgnoreCase)
    {
        "mm", "cm", "m", "km", "um", "nm", "in", "ft", "yd", "mil", "deg", "rad",
    };

    /// <summary>SolidWorks function and operator words that must never be reported as a "referenced name", because they are always defined.</summary>
    private static readonly HashSet<string> ReservedWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "pi", "e",
        "sin", "cos", "tan", "sec", "cosec", "cotan",
        "arcsin", "arccos", "arctan", "arcsec", "arccosec", "arccotan",
        "abs", "exp", "log", "ln", "sqr", "sqrt", "int", "sgn",
        "if", "iif", "and", "or", "not", "mod",
    };

    /// <summary>Tokenises <paramref name="expression"/> in source order.</summary>
    public static IReadOnlyList<EquationToken> Tokenize(string expression)
    {
        var tokens = new List<EquationToken>();
        // Both null and empty input give an empty list, so ReferencedNames accepts null as well.
        if (string.IsNullOrEmpty(expression)) return tokens;

        string text = expression;
        int i = 0;

        while (i < text.Length)
        {
            char c = text[i];

            if (c == '"')
            {
                // Quotes have no escape mechanism: the next '"' always closes the token, and the
                // closing quote is kept in the text.
                int end = text.IndexOf('"', i + 1);
                if (end < 0)
                {
                    // Unterminated quote: keep the rest so a caller can still see what the expression mentioned.
                    tokens.Add(new EquationToken(EquationTokenKind.Quoted, text.Substring(i)));
                    break;
                }

                tokens.Add(new EquationToken(EquationTokenKind.Quoted, text.Substring(i, end - i + 1)));
                i = end + 1;
                continue;
            }

            // A leading '.' starts a number only when a digit follows it, so ".5" is a number and
            // a lone '.' is a Symbol.
            if (char.IsDigit(c) || (c == '.' && i + 1 < text.Length && char.IsDigit(text[i + 1])))
            {
                i = ReadNumber(text, i, tokens);
                continue;
            }

            // Digits cannot start an identifier, because the number branch above takes them first.
            // "1abc" is therefore read as the number 1 with the unit "abc".
            if (char.IsLetter(c) || c == '_')
            {
                i = ReadIdentifier(text, i, tokens);
                continue;
            }

            tokens.Add(new EquationToken(EquationTokenKind.Symbol, c.ToString()));
            i++;
        }

        return tokens;
    }

    /// <summary>
    /// Distinct names the expression references: quoted references and free identifiers, case-insensitively
    /// deduplicated, in source order. Reserved words, function calls and numbers are not reported.
    ///
    /// These are the candidates for "failed inserting dependents because they do not exist in this document": a SolidWorks
    /// equation that references an undefined global variable fails to insert with that terse, unexplanatory error.
    /// Reporting them before the call turns that into a pointed message.
    /// </summary>
    public static IReadOnlyList<string> ReferencedNames(string expression)
    {
        var names = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var token in Tokenize(expression))
        {
            string name = token.Kind switch
            {
                EquationTokenKind.Quoted => Unquote(token.Text),
                EquationTokenKind.Identifier => token.Text,
                _ => "",
            };

            // Drop empty names and quoted numbers.
            if (string.IsNullOrWhiteSpace(name)) continue;
            // Quoted numbers such as "50" are dropped; InvariantCulture keeps "1.5" from being
            // read under the host's locale.
            if (double.TryParse(name, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _)) continue;

            // The first spelling is kept, so "Width" followed by "width" reports only "Width".
            if (seen.Add(name)) names.Add(name);
        }

        return names;
    }

    private static int ReadNumber(string text, int start, List<EquationToken> tokens)
    {
        int i = start;
        while (i < text.Length && (char.IsDigit(text[i]) || text[i] == '.')) i++;

        // Consume a trailing unit suffix: any letters glued to the number ("50mm"), or a known unit after a space ("50 mm").
        int digitsEnd = i;
        int j = i;
        while (j < text.Length && char.IsWhiteSpace(text[j])) j++;
        int unitStart = j;
        while (j < text.Length && char.IsLetter(text[j])) j++;

        // Letters glued directly to the number are always taken as the unit. After whitespace,
        // only a known suffix is taken, so in "2 Width" the name "Width" stays a separate
        // identifier.
        bool hadSpace = unitStart > digitsEnd;
        string unit = j > unitStart ? text[unitStart..j] : "";
        bool isUnit = unit.Length > 0 && (!hadSpace || UnitSuffixes.Contains(unit));

        string number = text[start..digitsEnd];
        if (!isUnit)
        {
            tokens.Add(new EquationToken(EquationTokenKind.Number, number));
            return digitsEnd;
        }

        // Fold the unit back onto the number so a measurement is one token, and a unit suffix is never reported as a free name.
        tokens.Add(new EquationToken(EquationTokenKind.Number, number + unit));
        // The returned position comes after the unit, so any whitespace between the number and the
        // unit is consumed but left out of the token text.
        return j;
    }

    private static int ReadIdentifier(string text, int start, List<EquationToken> tokens)
    {
        int i = start;
        bool sawAt = false;
        while (i < text.Length)
        {
            char c = text[i];
            // Dots are allowed inside a name, so "a.b" is read as one identifier.
            if (char.IsLetterOrDigit(c) || c == '_' || c == '.')
            {
                i++;
                continue;
            }

            // A dimension full-name may embed '-' after its '@': "D1@Cut-Extrude1". Only honour '-' when the identifier
            // already picked up an '@', otherwise "a-b" written as subtraction of two names would be glued into one token.
            if (c == '@')
            {
                sawAt = true;
                i++;
                continue;
            }

            // A letter must come right after the '-'. After an '@', "x-1" therefore stops before
            // the '-' and reads it as subtraction.
            if (sawAt && c == '-' && i + 1 < text.Length && char.IsLetter(text[i + 1]))
            {
                i++;
                continue;
            }

            break;
        }

        string name = text[start..i];

        // A call site is an identifier followed, after optional whitespace, by '(' — sqr(x). Otherwise a reserved word
        // is a symbol and anything else is an identifier.
        int afterSpace = i;
        while (afterSpace < text.Length && char.IsWhiteSpace(text[afterSpace])) afterSpace++;
        // A call is recognized before the reserved-word check, so any name followed by '(' becomes
        // a Function, even one that is not reserved, and it is never reported as referenced.
        bool isCall = afterSpace < text.Length && text[afterSpace] == '(';

        EquationTokenKind kind = isCall
            ? EquationTokenKind.Function
            : ReservedWords.Contains(name) ? EquationTokenKind.Symbol : EquationTokenKind.Identifier;

        tokens.Add(new EquationToken(kind, name));
        return i;
    }

    private static string Unquote(string quoted)
    {
        string t = quoted.Trim();
        if (t.Length >= 2 && t[0] == '"' && t[^1] == '"') return t[1..^1].Trim();
        // An unterminated quote from Tokenize comes through here with only its opening quote, and
        // its rest is still reported as a name.
        if (t.Length >= 1 && t[0] == '"') return t[1..].Trim();
        return t;
    }
}
