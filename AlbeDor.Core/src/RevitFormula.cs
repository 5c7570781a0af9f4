/*
 * Parses formula text into a node tree and evaluates it against a dictionary of parameter values.
 * Parser reads tokens from Lexer and builds number, identifier, binary-operator, if and
 * size_lookup nodes, using two precedence levels. RevitFormulaHelper.Format returns the fully
 * parenthesized form, or an error text, and Eval returns the computed value. RevitCalc runs a
 * whole set of named formulas, leaving out those that fail or give null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace AlbeDor.Core
{
    public class NumNode : Node
    {
        private readonly string _raw;
        public NumNode(string raw) { _raw = raw; }
        public override string ToString() => _raw;
        /// <summary>
        /// A "mm" suffix is removed before invariant parsing, so "12.5 mm" gives 12.5. Text that is
        /// not a number throws FormatException.
        /// </summary>
        public override object Eval(Dictionary<string,object> ctx) => double.Parse(_raw.Replace("mm", "").Trim(), CultureInfo.InvariantCulture);
    }

    public class IdentNode : Node
    {
        private readonly string _name;
        public IdentNode(string name) { _name = name; }
        public override string ToString() => _name;
        public override object Eval(Dictionary<string,object> ctx)
        {
            // Tries the exact key first, then a key equal once spaces are removed, so "Wall
            // Height" matches WallHeight. If no key matches, or the matched value is null, it
            // returns the text "[name]".
            if (ctx.TryGetValue(_name, out var v)) return v;
            return ctx.FirstOrDefault(kv => kv.Key.Replace(" ", "") == _name.Replace(" ", "")).Value
                   ?? ("[" + _name + "]");
        }
    }

    public class BinOpNode : Node
    {
        public Node Left, Right;
        public string Op;
        public BinOpNode(Node l, string o, Node r) { Left = l; Op = o; Right = r; }
        public override string ToString() => $"({Left} {Op} {Right})";
        public override object Eval(Dictionary<string,object> ctx)
        {
            // Both sides are converted to double. Division by zero yields 0 instead of infinity,
            // and an unknown operator also yields 0.
            var l = Convert.ToDouble(Left.Eval(ctx));
            var r = Convert.ToDouble(Right.Eval(ctx));
            return Op switch
            {
                "+" => l + r,
                "-" => l - r,
                "*" => l * r,
                "/" => r != 0 ? l / r : 0,
                _ => 0
            };
        }
    }

    public class IfNode : Node
    {
        public Node Cond, TrueN, FalseN;
        public IfNode(Node c, Node t, Node f) { Cond = c; TrueN = t; FalseN = f; }
        public override string ToString() => $"if({Cond}, {TrueN}, {FalseN})";
        public override object Eval(Dictionary<string,object> ctx)
        {
            // A bool is used as is. A string is parsed as a bool ("True"). Otherwise numeric text
            // counts as true when non-zero, and anything else counts as false. Only the chosen
            // branch is evaluated.
            var cv = Cond.Eval(ctx);
            bool bv;
            if (cv is bool b) bv = b;
            else if (cv is string s && bool.TryParse(s, out bv)) { }
            else if (double.TryParse(cv?.ToString(), out double d)) bv = d != 0;
            else bv = false;
            return bv ? TrueN.Eval(ctx) : FalseN.Eval(ctx);
        }
    }

    public class SizeLookupNode : Node
    {
        private readonly Node _table, _col, _def, _key;
        public SizeLookupNode(Node t, Node c, Node d, Node k) { _table = t; _col = c; _def = d; _key = k; }
        public override string ToString() => $"size_lookup({_table}, {_col}, {_def}, {_key})";
        /// <summary>
        /// The child nodes are not evaluated. The result is a label such as "Lookup(Col:Key)" built
        /// from their text.
        /// </summary>
        public override object Eval(Dictionary<string,object> ctx) => $"Lookup({_col}:{_key})";
    }

    public class Parser
    {
        private readonly Lexer _lex;
        private Tok _cur;
        /// <summary>
        /// Reads the first token at once, so _cur always holds the lookahead token.
        /// </summary>
        public Parser(string s) { _lex = new Lexer(s); Next(); }
        private void Next() => _cur = _lex.NextTok();
        private bool Eat(TokType t)
        {
            if (_cur.T == t) { Next(); return true; }
            return false;
        }
        private void Expect(TokType t)
        {
            if (!Eat(t)) throw new Exception($"Expected {t}");
        }
        public Node Parse() => Expr();
        private Node Expr() => ExprBin(Term(), 0);
        /// <summary>
        /// Term reads a factor and then absorbs only * and / (precMin 1). Expr then absorbs + and -
        /// on top of that.
        /// </summary>
        private Node Term() => ExprBin(Factor(), 1);

        private Node Factor()
        {
            if (Eat(TokType.LParen))
            {
                var e = Expr();
                Expect(TokType.RParen);
                return e;
            }
            if (_cur.T == TokType.Num) { var n = new NumNode(_cur.Val); Next(); return n; }
            if (_cur.T == TokType.Ident) { var id = new IdentNode(_cur.Val); Next(); return id; }
            if (Eat(TokType.If))
            {
                Expect(TokType.LParen);
                var c = Expr(); Expect(TokType.Comma);
                var t = Expr(); Expect(TokType.Comma);
                var f = Expr(); Expect(TokType.RParen);
                return new IfNode(c, t, f);
            }
            if (Eat(TokType.SizeLookup))
            {
                Expect(TokType.LParen);
                var tbl = Expr(); Expect(TokType.Comma);
                var col = Expr(); Expect(TokType.Comma);
                var def = Expr(); Expect(TokType.Comma);
                var key = Expr(); Expect(TokType.RParen);
                return new SizeLookupNode(tbl, col, def, key);
            }
            throw new Exception("Unexpected token " + _cur.T);
        }

        /// <summary>
        /// Precedence climbing with left associativity. After + or - the right side is a whole
        /// Term, so multiplication binds tighter; after * or / it is a single Factor. For example,
        /// "a+b*c-d" builds (a + (b * c)) and then ((a + (b * c)) - d).
        /// </summary>
        private Node ExprBin(Node lhs, int precMin)
        {
            while (true)
            {
                if (_cur.T != TokType.Op) break;
                var op = _cur.Val;
                int p = Prec(op);
                if (p < precMin) break;
                Next();
                Node rhs = (p == 0) ? Term() : Factor();
                while (_cur.T == TokType.Op && Prec(_cur.Val) > p)
                    rhs = ExprBin(rhs, Prec(_cur.Val));
                lhs = new BinOpNode(lhs, op, rhs);
            }
            return lhs;
        }

        /// <summary>
        /// Any other operator text gets -1, which is below every precMin, so parsing stops at it.
        /// </summary>
        private static int Prec(string op)
        {
            switch (op) { case "+": case "-": return 0; case "*": case "/": return 1; default: return -1; }
        }
    }

    public static class RevitFormulaHelper
    {
        public static string Format(string formula)
        {
            // Blank input gives "". Parse errors come back as text instead of being thrown.
            if (string.IsNullOrWhiteSpace(formula)) return "";
            try { return new Parser(formula).Parse().ToString(); }
            catch (Exception ex) { return "[公式错误: " + ex.Message + "]"; }
        }

        public static object Eval(string formula, Dictionary<string, object> paramValues)
        {
            // Blank input gives null. Parse and evaluation exceptions reach the caller.
            if (string.IsNullOrWhiteSpace(formula)) return null;
            return new Parser(formula).Parse().Eval(paramValues);
        }
    }

    internal static class RevitCalc
    {
        /// <summary>
        /// Each formula is evaluated on its own against the same pvalues, so results do not feed
        /// later formulas. With B=3, "B*2" gives 6.0. A failed or null formula is left out, so a
        /// missing key means failure or blank input.
        /// </summary>
        public static Dictionary<string, object> Calc(Dictionary<string, string> formulas, Dictionary<string, object> pvalues)
        {
            var results = new Dictionary<string, object>();
            foreach (var kv in formulas)
            {
                try
                {
                    var val = RevitFormulaHelper.Eval(kv.Value, pvalues);
                    if (val != null) results[kv.Key] = val;
                }
                catch { }
            }
            return results;
        }
    }
}
