using System.Linq.Expressions;
using System.Text.RegularExpressions;
using BuildingBlocks.CommonLinq.Abstractions;
using BuildingBlocks.CommonLinq.Contracts;
using BuildingBlocks.CommonLinq.Legacy;
using Microsoft.Extensions.DependencyInjection;

namespace BuildingBlocks.CommonLinq.Custom;

public static class CustomCommonLinqLegacyStringMapperExtensions
{
    /// <summary>
    /// The array order sets precedence. A string is split on the first listed operator it contains,
    /// so earlier entries become outer nodes and the loosest-binding operators come first. For
    /// example, "a*b-c" becomes a "-" set of ["a*b", "c"], and "a*b" then becomes a "*" set. "+"
    /// comes before "-" so "a-b+c" adds c to a-b. "&gt;=" and "&lt;=" come before "&gt;" and "&lt;"
    /// so they are split whole.
    /// </summary>
    private static readonly string[] DEFAULT_OP = ["||", "&&", "==", "!=", ">=", "<=", "<", ">", "??", "+", "-", "*", "/"];

    /// <summary>
    /// Expects brackets already resolved into keys; any parentheses left are dropped. Text equal to
    /// a key in converted returns the stored literal, number or group instead of a parameter.
    /// </summary>
    public static CommonLinqExpression ConvertLegacyExpressionWithoutOpenAndClose(ICommonLinqExpressionBuilderContext ctx,
        Expression ctxDefaultExpression, string expressionString,
        string keyPrefix, Dictionary<string, CommonLinqExpression> converted)
    {
        var outExpr = new CommonLinqExpression();
        var temp = expressionString.Replace("(", "").Replace(")", "").Trim();
        if (converted.ContainsKey(temp))
            return converted[temp];

        foreach (var op in DEFAULT_OP)
        {
            if (!temp.Contains(op))
                continue;

            // Every occurrence splits at once, so "a-b-c" yields one "-" set with three operands
            // in order.
            var parts = temp.Split(op);
            var rules = outExpr.ExprRuleSet = new CommonLinqExpressionRuleSet
            {
                Op = op
            };

            foreach (var i in parts)
            {
                rules.Rules.Add(
                    ConvertLegacyExpressionWithoutOpenAndClose(ctx, ctxDefaultExpression, i, keyPrefix + "M", converted));
            }

            return outExpr;
        }

        // No operator left: the trimmed text becomes a parameter reference.
        outExpr.ExprParam = temp;
        return outExpr;
    }

    /// <summary>
    /// Literals are replaced first, then numbers, then bracket groups, then operators. This keeps
    /// digits, brackets and operators inside quotes from being parsed.
    /// </summary>
    public static CommonLinqExpression ConvertLegacyExpression(ICommonLinqExpressionBuilderContext ctx,
        Expression ctxDefaultExpression,
        string expressionString, Dictionary<string, CommonLinqExpression>? converted = null,
        string keyPrefix = "expr.C")
    {
        converted ??= new Dictionary<string, CommonLinqExpression>();

        // Escaped quotes are masked so they are not taken as delimiters; the masks are restored
        // inside literals.
        var temp = expressionString.Replace(@"\""", "_SKIP_Q2_").Replace(@"\'", "_SKIP_Q1_");
        var keyCount = 0;

        if (temp.Contains('\'') || temp.Contains('\"'))
        {
            // The quote that opens first is handled first, so quotes of the other kind inside its
            // literals are not counted.
            foreach (var c in new[] { '\'', '"' }.OrderBy(q => (uint)temp.IndexOf(q)))
            {
                if (!temp.Contains(c))
                    continue;

                var openCloses = new List<string>();
                var parts = temp.Split(c);
                // Balanced quotes give an odd part count, e.g. "a'x'b" splits into three parts. An
                // even count means a quote is unmatched.
                if (parts.Length % 2 == 0)
                    throw new ArgumentException($"Invalid Expression missing {c}open or close{c}", nameof(expressionString));

                for (var i = 0; i < parts.Length; i++)
                {
                    // Odd parts lie inside quotes. Single-quoted content of exactly one character
                    // becomes a char; everything else becomes a string.
                    if (i % 2 == 1)
                    {
                        parts[i] = parts[i].Replace("_SKIP_Q2_", "\\\"").Replace("_SKIP_Q1_", "\\'");
                        // string literal
                        var literal = c != '\"'
                            && parts[i].Length <= 1 && parts[i].Length != 0
                            ? new CommonLinqExpression { ExprChar = parts[i] }
                            : new CommonLinqExpression { ExprString = parts[i] };
                        // Keys look like "expr.C1". Their digits follow a letter, so the number
                        // pass leaves them alone.
                        converted.Add($"{keyPrefix}{++keyCount}", literal);
                        openCloses.Add($"{keyPrefix}{keyCount}");
                    }
                    else
                    {
                        openCloses.Add(parts[i]);
                    }
                }

                temp = string.Join("", openCloses);
            }

            // A mask still present here came from an escaped quote outside any literal.
            if (temp.Contains("_SKIP_Q1_") || temp.Contains("_SKIP_Q2_"))
                throw new ArgumentException("Invalid Expression invalid using string", nameof(expressionString));
        }

        temp = NumberReplacerV2.ReplaceNumbers(temp, $"{keyPrefix}NUM", converted);
        if (temp.Contains('(') || temp.Contains(')'))
        {
            // Only the counts of "(" and ")" are compared.
            if (temp.Count(f => f == '(') != temp.Count(f => f == ')'))
                throw new ArgumentException("Invalid expressionString missing (open or close)", nameof(expressionString));

            // Each pass replaces the innermost groups with keys until no "(" remains. For example,
            // "(a+(b*c))" first turns "b*c" into a key, then the outer group into another key.
            do
            {
                var parts = temp.Split('(');
                var opens = new List<string>();
                foreach (var c1 in parts)
                {
                    if (c1.Contains(')'))
                    {
                        // The text up to the first ")" holds no "(", so it is an innermost group.
                        var excludeClose = c1[0..c1.IndexOf(')')];
                        var groupExpr = ConvertLegacyExpressionWithoutOpenAndClose(ctx, ctxDefaultExpression, excludeClose,
                            $"{keyPrefix}BE{++keyCount}",
                            converted);

                        var keyInDict = $"{keyPrefix}{++keyCount}";
                        converted.Add(keyInDict, groupExpr);
                        // Every part ends with the "(" that opens the next part; this group drops
                        // the one that opens it.
                        opens[^1] = opens[^1][0..^1];
                        // Any text after the first ")" is kept, including further ")" that outer
                        // groups close in later passes.
                        var includeClose = (c1 + " (")[(c1.IndexOf(')') + 1)..];
                        opens.Add(keyInDict + includeClose);
                    }
                    else
                    {
                        opens.Add(c1.Trim() + " (");
                    }
                }

                // The last part opens nothing, so its "(" is dropped.
                temp = string.Join(" ", opens)[..^1];
            } while (temp.Contains('('));
        }

        // The remaining flat text is split on operators.
        return ConvertLegacyExpressionWithoutOpenAndClose(ctx, ctxDefaultExpression, temp,
            $"{keyPrefix}BE{keyCount}", converted);
    }

    private static class NumberReplacerV2
    {
        // lookaround boundaries: left = no preceding word char, and no operand or ")" before it, so
        // a sign after one is a binary operator; right = no following word char
        private const string L = @"(?<![A-Za-z0-9_)]\s*)";
        /// <summary>
        /// These lookarounds stop digits inside identifiers and keys, such as "x1" or "expr.C3",
        /// from matching as numbers.
        /// </summary>
        private const string R = @"(?![A-Za-z0-9_])";

        // base number pieces
        private const string IntBody = @"[+-]?\d+";
        private const string DecBody = @"[+-]?(?:\d+\.\d*|\.\d+|\d+)(?:[eE][+-]?\d+)?";
        private const string FracBody = @"[+-]?(?:\d+\.\d*|\.\d+)(?:[eE][+-]?\d+)?"; // decimal fractions only
        private const string ExpBody = @"[+-]?\d+[eE][+-]?\d+"; // integer exponent only

        // --- per-type regexes (suffix case-insensitive) ---

        // DECIMAL: integers, decimals or exponents with m suffix (e.g., 1m, 1.0m, 1e5m)
        public static readonly Regex DecimalRegex = new(
            pattern: L + @"(?<num>" + DecBody + @")[mM]" + R,
            options: RegexOptions.Compiled);

        // FLOAT: 12f, -0.5f, 1e5f  (allow natural ints and decimals)
        public static readonly Regex FloatRegex = new(
            pattern: L + @"(?<num>" + DecBody + @")[fF]" + R,
            options: RegexOptions.Compiled);

        // LONG: integers only: 123l, +42L, -7l
        public static readonly Regex LongRegex = new(
            pattern: L + @"(?<num>" + IntBody + @")[lL]" + R,
            options: RegexOptions.Compiled);

        // DOUBLE (explicit d): 3.0d, .5D, 1e3d  (allow integers too)
        public static readonly Regex DoubleSuffixRegex = new(
            pattern: L + @"(?<num>" + DecBody + @")[dD]" + R,
            options: RegexOptions.Compiled);

        // DOUBLE (natural double): decimal or exponent without suffix
        public static readonly Regex DoubleRegex = new(
            pattern: L + @"(?<num>" + FracBody + @"|" + ExpBody + @")" + R,
            options: RegexOptions.Compiled);

        // INT (natural): integers without decimal/exponent/suffix
        public static readonly Regex IntRegex = new(
            pattern: L + @"(?<num>" + IntBody + @")" + R,
            options: RegexOptions.Compiled);

        /// <summary>
        /// Markers look like "_P0P_". Their digits follow "P", so later regexes never re-match
        /// them.
        /// </summary>
        private const string MarkPrefix = "_P";
        private const string MarkSuffix = "P_";


        public static string ReplaceNumbers(string input, string keyPrefix, Dictionary<string, CommonLinqExpression> converted)
        {
            var values = new List<CommonLinqExpression>();

            // local helper to run a replace and collect typed values
            string Run(string s, Regex rx, Func<string, CommonLinqExpression> build)
            {
                // The index is read before the add, so marker i always refers to values[i].
                return rx.Replace(s, m =>
                {
                    var idx = values.Count;
                    values.Add(build(m.Groups["num"].Value));
                    return MarkPrefix + idx + MarkSuffix;
                });
            }

            // IMPORTANT: order matters; handle suffix types first
            var temp = input;

            // The decimal value keeps the matched text unparsed.
            temp = Run(temp, DecimalRegex, num => new() { ExprDecimal = num });
            temp = Run(temp, FloatRegex, num => new() { ExprFloat = float.Parse(num, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture) });
            // long.Parse here, and int.Parse for unsuffixed integers, throw OverflowException for
            // out-of-range digits such as 3000000000. float and double parse to infinity instead.
            temp = Run(temp, LongRegex, num => new() { ExprInt64 = long.Parse(num, System.Globalization.CultureInfo.InvariantCulture) });
            temp = Run(temp, DoubleSuffixRegex, num => new() { ExprDouble = double.Parse(num, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture) });

            // natural doubles vs natural ints
            temp = Run(temp, DoubleRegex, num => new() { ExprDouble = double.Parse(num, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture) });
            // run exponents/decimals first, then ints
            temp = Run(temp, IntRegex, num => new() { ExprInt32 = int.Parse(num, System.Globalization.CultureInfo.InvariantCulture) });

            // Finalize: replace Markers with your tokens and populate dictionary
            for (var i = 0; i < values.Count; i++)
            {
                // Keys start at 101, so the first number under "expr.CNUM" becomes "expr.CNUM101".
                // Assigning through the indexer overwrites any existing entry with the same key.
                var key = keyPrefix + (100 + i + 1).ToString();
                temp = temp.Replace(MarkPrefix + i + MarkSuffix, key);
                converted[key] = values[i];
            }

            return temp;
        }
    }
}
