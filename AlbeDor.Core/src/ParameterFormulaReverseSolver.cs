/*
 * Reverse-solves a formula parameter: given a target value, it finds the one plain input the
 * formula depends on and the input value that produces the target. TrySolve validates the target
 * and builds a lookup of parameters by name with spaces removed. It then hands the formula to a
 * small recursive-descent parser, which tokenizes the text and folds it into a LinearExpression, a
 * constant plus one coefficient per variable. Anything non-linear, such as a product of variables,
 * a variable divisor, a comparison or a function call, makes the parser throw, and that becomes a
 * failure message. The result is (target - constant) / coefficient, converted through the upstream
 * parameter's ConvertText.
 */
using AlbeDor.Compatibility;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace AlbeDor.Core
{
    /// <summary>
    /// Outcome of TrySolve; on success UpstreamParameterName and UpstreamValue are set, on failure
    /// only ErrorMessage.
    /// </summary>
    public sealed class ParameterReverseSolveResult
    {
        public bool Succeeded { get; set; }
        public string UpstreamParameterName { get; set; }
        public object UpstreamValue { get; set; }
        public string ErrorMessage { get; set; }
    }

    public static class ParameterFormulaReverseSolver
    {
        /// <summary>
        /// Threshold below which a coefficient or divisor counts as zero.
        /// </summary>
        private const double Epsilon = 1e-9;

        public static ParameterReverseSolveResult TrySolve(ParameterSetDefinition definition, ParameterDefinition target, object targetValue)
        {
            if (definition == null || target == null || string.IsNullOrWhiteSpace(target.Name))
            {
                return Fail("参数定义为空，无法反解公式。");
            }

            if (string.IsNullOrWhiteSpace(target.Formula))
            {
                return Fail($"参数 {target.Name} 不是公式参数。");
            }

            if (target.IsReporting)
            {
                return Fail($"参数 {target.Name} 是报告参数，不能作为反向编辑目标。");
            }

            // Only numeric targets can be solved; text such as 300mm is accepted because the
            // conversion strips mm.
            if (!TryConvertDouble(targetValue, out var targetDouble))
            {
                return Fail($"参数 {target.Name} 的目标值不是数值，不能反解公式。");
            }

            // Keys have spaces removed and ignore case; if two parameters normalize to the same
            // key, the first one in the set is used.
            var nameMap = definition
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.Name))
                .GroupBy(item => NormalizeName(item.Name), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

            if (!TryParseLinearExpression(target.Formula, nameMap, out var expression, out var unsupportedReason))
            {
                return Fail($"参数 {target.Name} 的公式暂不支持反解：{unsupportedReason}");
            }

            // Coefficients that cancel to within 1e-9 are ignored. So A + B - B counts as one
            // variable, A, while A + B or a formula with no variable fails here.
            var variables = expression.Coefficients.Where(kv => Math.Abs(kv.Value) > Epsilon).ToList();
            if (variables.Count != 1)
            {
                return Fail($"参数 {target.Name} 的公式需要唯一上游变量，当前变量数量为 {variables.Count}。");
            }

            var upstreamName = variables[0].Key;
            if (!nameMap.TryGetValue(upstreamName, out var upstream) || upstream == null)
            {
                return Fail($"参数 {target.Name} 的上游变量 {upstreamName} 不存在。");
            }

            if (string.Equals(NormalizeName(upstream.Name), NormalizeName(target.Name), StringComparison.OrdinalIgnoreCase))
            {
                return Fail($"参数 {target.Name} 的公式不能反解到自身。");
            }

            // Only one level is solved; an upstream that is itself a formula would need a further
            // solve.
            if (!string.IsNullOrWhiteSpace(upstream.Formula))
            {
                return Fail($"参数 {target.Name} 的上游参数 {upstream.Name} 也是公式参数，当前不支持链式反解。");
            }

            // Writability is checked on the upstream parameter, not on the target.
            if (upstream.IsReadOnly || upstream.IsReporting)
            {
                return Fail($"参数 {target.Name} 的上游参数 {upstream.Name} 不可写。");
            }

            var factor = variables[0].Value;
            if (Math.Abs(factor) <= Epsilon)
            {
                return Fail($"参数 {target.Name} 的公式系数为 0，不能反解。");
            }

            // Example: the formula (A - 5) / 2 parses to 0.5·A - 2.5. For target 10 this gives (10
            // + 2.5) / 0.5 = 25, and (25 - 5) / 2 = 10 confirms it.
            var upstreamValue = (targetDouble - expression.Constant) / factor;
            return new ParameterReverseSolveResult
            {
                Succeeded = true,
                UpstreamParameterName = upstream.Name,
                UpstreamValue = upstream.ConvertText(upstreamValue)
            };
        }

        /// <summary>
        /// Any exception from the parser becomes a false return carrying its message, so TrySolve
        /// never sees a throw from parsing.
        /// </summary>
        private static bool TryParseLinearExpression(
            string formula,
            IDictionary<string, ParameterDefinition> nameMap,
            out LinearExpression expression,
            out string error)
        {
            expression = null;
            error = null;

            try
            {
                var parser = new LinearFormulaParser(formula, nameMap);
                expression = parser.Parse();
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        private static ParameterReverseSolveResult Fail(string message)
        {
            return new ParameterReverseSolveResult
            {
                Succeeded = false,
                ErrorMessage = message
            };
        }

        /// <summary>
        /// Same conversion as in ParameterEditResolver: common numeric types are taken directly,
        /// otherwise the trimmed text has mm removed and is parsed in the invariant culture, then
        /// the current one.
        /// </summary>
        private static bool TryConvertDouble(object value, out double result)
        {
            result = 0;
            if (value == null)
            {
                return false;
            }

            switch (value)
            {
                case double d:
                    result = d;
                    return true;
                case float f:
                    result = f;
                    return true;
                case int i:
                    result = i;
                    return true;
                case long l:
                    result = l;
                    return true;
                case decimal m:
                    result = (double)m;
                    return true;
            }

            var text = value.ToString()?.Trim();
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            text = text.Replace("mm", string.Empty, StringComparison.OrdinalIgnoreCase);
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out result) ||
                   double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out result);
        }

        /// <summary>
        /// Removes only the space character, matching how the parser strips the formula text. A
        /// parameter named "Wall Height" is therefore found whether the formula writes "Wall
        /// Height" or WallHeight.
        /// </summary>
        private static string NormalizeName(string name)
        {
            return name?.Replace(" ", string.Empty) ?? string.Empty;
        }

        /// <summary>
        /// Represents constant + Σ coefficient·variable, with variables keyed case-insensitively by
        /// the name as written in the formula; each operation returns a new instance.
        /// </summary>
        private sealed class LinearExpression
        {
            public Dictionary<string, double> Coefficients { get; } = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            public double Constant { get; private set; }

            public static LinearExpression ConstantValue(double value)
            {
                return new LinearExpression { Constant = value };
            }

            public static LinearExpression Variable(string name)
            {
                var result = new LinearExpression();
                result.Coefficients[name] = 1;
                return result;
            }

            /// <summary>
            /// Sums the constants and merges coefficients per variable, e.g. (2A + 1) + (3A + B) =
            /// 5A + B + 1.
            /// </summary>
            public LinearExpression Add(LinearExpression other)
            {
                var result = ConstantValue(Constant + other.Constant);
                foreach (var item in Coefficients)
                {
                    result.Coefficients[item.Key] = item.Value;
                }

                foreach (var item in other.Coefficients)
                {
                    result.Coefficients[item.Key] = result.Coefficients.TryGetValue(item.Key, out var value)
                        ? value + item.Value
                        : item.Value;
                }

                return result;
            }

            public LinearExpression Subtract(LinearExpression other)
            {
                return Add(other.Multiply(-1));
            }

            public LinearExpression Multiply(double factor)
            {
                var result = ConstantValue(Constant * factor);
                foreach (var item in Coefficients)
                {
                    result.Coefficients[item.Key] = item.Value * factor;
                }

                return result;
            }

            /// <summary>
            /// True when every coefficient is within 1e-9 of zero, so an expression whose variables
            /// cancel, like A - A, counts as the constant 0.
            /// </summary>
            public bool IsConstant
            {
                get { return Coefficients.Values.All(value => Math.Abs(value) <= Epsilon); }
            }
        }

        private enum TokenKind
        {
            End,
            Number,
            Identifier,
            Plus,
            Minus,
            Star,
            Slash,
            LeftParen,
            RightParen,
            /// <summary>
            /// Produced by ReadToken but accepted by no grammar rule, so any comma ends parsing
            /// with an error.
            /// </summary>
            Comma
        }

        private sealed class Token
        {
            public TokenKind Kind { get; set; }
            public string Text { get; set; }
            /// <summary>
            /// Set only for Number tokens.
            /// </summary>
            public double Number { get; set; }
        }

        /// <summary>
        /// Recursive-descent parser over the formula text with spaces removed. ParseExpression
        /// handles + and -, ParseTerm handles * and /, and ParseFactor handles signs, numbers,
        /// names and parentheses. _current always holds the next unconsumed token, read by Next.
        /// </summary>
        private sealed class LinearFormulaParser
        {
            private readonly string _text;
            private readonly IDictionary<string, ParameterDefinition> _nameMap;
            /// <summary>
            /// Position of the next unread character in _text.
            /// </summary>
            private int _index;
            private Token _current;

            public LinearFormulaParser(string formula, IDictionary<string, ParameterDefinition> nameMap)
            {
                _text = (formula ?? string.Empty).Replace(" ", string.Empty);
                _nameMap = nameMap ?? new Dictionary<string, ParameterDefinition>(StringComparer.OrdinalIgnoreCase);
                // Primes _current with the first token; a comparison character at the very start
                // therefore throws here, inside the try in TryParseLinearExpression.
                Next();
            }

            public LinearExpression Parse()
            {
                if (string.IsNullOrWhiteSpace(_text))
                {
                    throw new InvalidOperationException("公式为空。");
                }

                var result = ParseExpression();
                // A leftover token, such as the trailing ) in A+1), means part of the formula was
                // not consumed.
                if (_current.Kind != TokenKind.End)
                {
                    throw new InvalidOperationException($"遇到不支持的公式片段：{_current.Text}");
                }

                return result;
            }

            private LinearExpression ParseExpression()
            {
                var expression = ParseTerm();
                while (_current.Kind == TokenKind.Plus || _current.Kind == TokenKind.Minus)
                {
                    var kind = _current.Kind;
                    Next();
                    var right = ParseTerm();
                    // Left-associative, so A - 2 - 3 is (A - 2) - 3 = A - 5.
                    expression = kind == TokenKind.Plus
                        ? expression.Add(right)
                        : expression.Subtract(right);
                }

                return expression;
            }

            private LinearExpression ParseTerm()
            {
                var expression = ParseFactor();
                while (_current.Kind == TokenKind.Star || _current.Kind == TokenKind.Slash)
                {
                    var kind = _current.Kind;
                    Next();
                    var right = ParseFactor();
                    if (kind == TokenKind.Star)
                    {
                        // Linear only if one side is constant: 2 * A and A * 2 both give 2A, while
                        // A * B throws.
                        if (expression.IsConstant)
                        {
                            expression = right.Multiply(expression.Constant);
                        }
                        else if (right.IsConstant)
                        {
                            expression = expression.Multiply(right.Constant);
                        }
                        else
                        {
                            throw new InvalidOperationException("变量与变量相乘不是线性公式。");
                        }
                    }
                    else
                    {
                        if (!right.IsConstant)
                        {
                            throw new InvalidOperationException("除数不能是变量。");
                        }

                        if (Math.Abs(right.Constant) <= Epsilon)
                        {
                            throw new InvalidOperationException("除数不能为 0。");
                        }

                        // Division by a nonzero constant becomes multiplication by its reciprocal,
                        // e.g. A / 4 = 0.25A.
                        expression = expression.Multiply(1 / right.Constant);
                    }
                }

                return expression;
            }

            private LinearExpression ParseFactor()
            {
                // Unary signs may repeat, so --A is A and -(A - 1) is -A + 1.
                if (_current.Kind == TokenKind.Plus)
                {
                    Next();
                    return ParseFactor();
                }

                if (_current.Kind == TokenKind.Minus)
                {
                    Next();
                    return ParseFactor().Multiply(-1);
                }

                if (_current.Kind == TokenKind.Number)
                {
                    var value = _current.Number;
                    Next();
                    return LinearExpression.ConstantValue(value);
                }

                if (_current.Kind == TokenKind.Identifier)
                {
                    var name = _current.Text;
                    // These two names get a dedicated error. Any other name must be a parameter,
                    // so an unknown function name fails as a missing variable.
                    if (string.Equals(name, "if", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(name, "size_lookup", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException($"函数 {name} 不支持反解。");
                    }

                    if (!_nameMap.ContainsKey(name))
                    {
                        throw new InvalidOperationException($"变量 {name} 不存在。");
                    }

                    Next();
                    // The variable key is the name as written with spaces removed, which matches
                    // the normalized nameMap keys that TrySolve looks it up in.
                    return LinearExpression.Variable(name);
                }

                if (_current.Kind == TokenKind.LeftParen)
                {
                    Next();
                    var value = ParseExpression();
                    Expect(TokenKind.RightParen);
                    return value;
                }

                throw new InvalidOperationException($"不支持的公式片段：{_current.Text}");
            }

            private void Expect(TokenKind kind)
            {
                if (_current.Kind != kind)
                {
                    throw new InvalidOperationException($"期望 {kind}，实际为 {_current.Text}。");
                }

                Next();
            }

            private void Next()
            {
                _current = ReadToken();
            }

            /// <summary>
            /// Single characters become operator tokens, and &lt;, &gt; and = throw at once. A
            /// digit or a dot starts a number, and anything else starts a name.
            /// </summary>
            private Token ReadToken()
            {
                if (_index >= _text.Length)
                {
                    return new Token { Kind = TokenKind.End, Text = string.Empty };
                }

                var ch = _text[_index];
                switch (ch)
                {
                    case '+':
                        _index++;
                        return new Token { Kind = TokenKind.Plus, Text = "+" };
                    case '-':
                        _index++;
                        return new Token { Kind = TokenKind.Minus, Text = "-" };
                    case '*':
                        _index++;
                        return new Token { Kind = TokenKind.Star, Text = "*" };
                    case '/':
                        _index++;
                        return new Token { Kind = TokenKind.Slash, Text = "/" };
                    case '(':
                        _index++;
                        return new Token { Kind = TokenKind.LeftParen, Text = "(" };
                    case ')':
                        _index++;
                        return new Token { Kind = TokenKind.RightParen, Text = ")" };
                    case ',':
                        _index++;
                        return new Token { Kind = TokenKind.Comma, Text = "," };
                    case '<':
                    case '>':
                    case '=':
                        throw new InvalidOperationException("比较表达式不支持反解。");
                }

                if (char.IsDigit(ch) || ch == '.')
                {
                    return ReadNumber();
                }

                return ReadIdentifier();
            }

            private Token ReadNumber()
            {
                var startIndex = _index;
                // Collects digits and dots only, so 1.2.3 is gathered as one piece but fails to
                // parse below.
                while (_index < _text.Length && (char.IsDigit(_text[_index]) || _text[_index] == '.'))
                {
                    _index++;
                }

                var raw = _text.Substring(startIndex, _index - startIndex);
                // Letters straight after the number are consumed and discarded, so 100mm reads as
                // 100.
                while (_index < _text.Length && char.IsLetter(_text[_index]))
                {
                    _index++;
                }

                if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                {
                    throw new InvalidOperationException($"无法解析数字 {raw}。");
                }

                return new Token { Kind = TokenKind.Number, Text = raw, Number = value };
            }

            private Token ReadIdentifier()
            {
                var startIndex = _index;
                // A name runs until the next operator, parenthesis, comma or comparison character,
                // so it may contain digits, dots, underscores or non-ASCII letters.
                while (_index < _text.Length)
                {
                    var ch = _text[_index];
                    if (ch == '+' || ch == '-' || ch == '*' || ch == '/' || ch == '(' || ch == ')' || ch == ',' || ch == '<' || ch == '>' || ch == '=')
                    {
                        break;
                    }

                    _index++;
                }

                if (_index == startIndex)
                {
                    throw new InvalidOperationException($"无法解析字符 {_text[_index]}。");
                }

                var text = _text.Substring(startIndex, _index - startIndex);
                return new Token { Kind = TokenKind.Identifier, Text = text };
            }
        }
    }
}
