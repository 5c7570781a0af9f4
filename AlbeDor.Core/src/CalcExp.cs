/*
 * Splits a formula string into tokens, one per call to Lexer.NextTok, which moves a shared read
 * position forward through the text. Tok pairs a token kind with its text, and Node is the base
 * for expression tree nodes that print themselves and can be evaluated against a dictionary of
 * named values.
 */
using System;
using System.Collections.Generic;

namespace AlbeDor.Core
{
    public class Tok
    {
        public TokType T;
        public string Val;
        public Tok(TokType t, string v = "") { T = t; Val = v; }
    }

    public class Lexer
    {
        private readonly string _s;
        private int _i;

        public Lexer(string s) { _s = s; _i = 0; }

        private char? Peek => _i < _s.Length ? _s[_i] : (char?)null;
        private void Next() { if (_i < _s.Length) _i++; }

        /// <summary>
        /// Returns Eof once the input is used up, so callers can keep calling until they see it.
        /// Any character that starts no known token throws, giving the offending position.
        /// </summary>
        public Tok NextTok()
        {
            // skip whitespace
            while (Peek.HasValue && char.IsWhiteSpace(Peek.Value)) Next();
            if (!Peek.HasValue) return new Tok(TokType.Eof);
            char c = Peek.Value;

            if (c == '(') { Next(); return new Tok(TokType.LParen); }
            if (c == ')') { Next(); return new Tok(TokType.RParen); }
            if (c == ',') { Next(); return new Tok(TokType.Comma); }
            if ("+-*/".IndexOf(c) >= 0) { Next(); return new Tok(TokType.Op, c.ToString()); }

            // A number takes every digit and dot, then any letters straight after, so "12.5mm"
            // becomes the single Num token "12.5mm".
            if (char.IsDigit(c) || c == '.')
            {
                var sb = new System.Text.StringBuilder();
                while (Peek.HasValue && (char.IsDigit(Peek.Value) || Peek == '.')) { sb.Append(Peek.Value); Next(); }
                // allow unit chars trailing (mm, M1M16 etc.)
                while (Peek.HasValue && char.IsLetter(Peek.Value)) { sb.Append(Peek.Value); Next(); }
                return new Tok(TokType.Num, sb.ToString());
            }

            if (char.IsLetter(c) || c == '_')
            {
                var sb = new System.Text.StringBuilder();
                while (Peek.HasValue && (char.IsLetterOrDigit(Peek.Value) || Peek == '_')) { sb.Append(Peek.Value); Next(); }
                string id = sb.ToString();
                // Keywords match without regard to case, so "IF" and "Size_Lookup" become keyword
                // tokens rather than Ident.
                if (id.Equals("if", StringComparison.OrdinalIgnoreCase)) return new Tok(TokType.If);
                if (id.Equals("size_lookup", StringComparison.OrdinalIgnoreCase)) return new Tok(TokType.SizeLookup);
                return new Tok(TokType.Ident, id);
            }

            throw new Exception($"Unexpected char '{c}' at pos {_i}");
        }
    }

    /// <summary>AST 节点基类</summary>
    public abstract class Node
    {
        public abstract override string ToString();
        /// <summary>
        /// Base nodes evaluate to null; subclasses override this to compute their value from the
        /// context.
        /// </summary>
        public virtual object Eval(Dictionary<string, object> ctx)
        {
            return null;
        }
    }
}
