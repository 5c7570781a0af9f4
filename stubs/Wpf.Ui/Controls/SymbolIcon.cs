// Stand-in for Wpf.Ui.Controls.SymbolIcon and SymbolRegular (Wpf.Ui is not served): the symbol is
// drawn as a plain Unicode character instead of a glyph of the Fluent icon font.
using System.Windows.Controls;

namespace Wpf.Ui.Controls;

/// <summary>Each value is the Unicode character drawn for it.</summary>
public enum SymbolRegular
{
    MoreHorizontal24 = 0x22EF,
}

public class SymbolIcon : TextBlock
{
    public SymbolIcon(SymbolRegular symbol)
    {
        Symbol = symbol;
        Text = ((char)symbol).ToString();
    }

    public SymbolRegular Symbol { get; }
}
