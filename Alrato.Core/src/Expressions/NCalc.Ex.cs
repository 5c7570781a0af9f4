/*
 * Provides an exception for a circular dependency between named items, and an extension that lists
 * the parameter names in an NCalc expression. The exception keeps the name it was raised for and
 * the chain that was walked. The extension parses only text that contains brackets. It rethrows
 * parse failures as a new NCalcParserException that carries the expression text.
 */
using NCalc;
using NCalc.Exceptions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Alrato.Core.Expressions
{
    [Serializable]
    public class LoopDependencyException : Exception
    {
        public LoopDependencyException(string name, List<string> sorted)
            : base(BuildMsg(name, sorted))
        {
            Name = name;
            Sorted = sorted;
        }

        public string Name { get; }
        public List<string> Sorted { get; }

        static string BuildMsg(string name, List<string> sorted)
        {
            // For name "a" and sorted ["a", "b", "a"], the chain part of the message reads
            // "a->b->a". An empty list leaves that part empty.
            return $"'{name}'检查到循环依赖: " + string.Join("->", sorted);
        }
    }

    public static class ParameterNamesExtension
    {
        /// <summary>
        /// Only expressions that contain both '[' and ']' are parsed for names. Others, including
        /// null, return an empty list.
        /// </summary>
        public static List<string> GetFsParameterNames(this NCalc.Expression expression)
        {
            var expString = expression.ExpressionString;
            List<string> names;
            if (expString is not null && expString.Contains('[') && expString.Contains(']'))
            {
                try
                {
                    // This parse is the step that can throw. Its result is returned unchanged.
                    names = expression.GetParameterNames();
                }
                catch (NCalcParserException)
                {
                    // The rethrow drops the original exception and keeps only the expression text.
                    throw new NCalcParserException(expression.ExpressionString + " \n解析错误，可能是规则不合法，或者参数不合法！");
                }
            }
            else
            {
                return new();
            }
            return names;
        }
    }
}
