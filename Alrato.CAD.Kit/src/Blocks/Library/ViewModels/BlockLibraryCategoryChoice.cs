/*
 * Pairs a category value with its display text, which ToString returns.
 */
namespace Alrato.CAD.Kit.Blocks.Library.ViewModels
{
    internal sealed record BlockLibraryCategoryChoice(string Value, string Text)
    {
        public override string ToString() => Text;
    }
}
