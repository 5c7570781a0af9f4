using System.Reflection;
using System.Runtime.ExceptionServices;
using Xunit;

namespace Alrato.UI.Wpf.Tests;

// WPF types do not load under Mono: these run the logic DataGridPaste rests on. FsNumberBox parses
// through its Wpf.Ui base (a stand-in here), so it has no test of its own. Filter matching cannot run here: DataGridFilter's type initializer loads
// PresentationFramework. InputCommitScope decisions read DataGrid, TextBox, ComboBox and key events
// throughout, so they cannot run here either.
public class InputLogicTests
{
    // Called by reflection: Mono aborts when it checks friend access to Alrato.UI.Wpf, because it must
    // then read the assembly's [ThemeInfo] attribute, whose type is in PresentationFramework.
    private static IReadOnlyList<string[]> ParseClipboardText(string text)
    {
        var parse = Assembly.Load("Alrato.UI.Wpf").GetType("Alrato.UI.Wpf.Behaviors.TabularClipboardText", true)!
            .GetMethod("Parse", BindingFlags.Static | BindingFlags.NonPublic)!;
        try { return (IReadOnlyList<string[]>)parse.Invoke(null, new object[] { text })!; }
        catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException!).Throw(); throw; }
    }

    [Fact]
    public void ClipboardTextBecomesRowsOfCells()
    {
        var rows = ParseClipboardText("a\t\"b\tc\"\"d\"\r\n\t2\n");

        Assert.Equal(2, rows.Count);
        Assert.Equal(new[] { "a", "b\tc\"d" }, rows[0]);
        Assert.Equal(new[] { "", "2" }, rows[1]);
    }

    [Theory]
    [InlineData("a\tb\nc")]
    [InlineData("\"open\tcell")]
    [InlineData("\"a\"b\tc")]
    public void MalformedClipboardTextIsRejected(string text)
    {
        Assert.Throws<FormatException>(() => ParseClipboardText(text));
    }
}
