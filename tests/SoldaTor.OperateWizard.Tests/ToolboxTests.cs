using System.Text;
using SoldaTor.OperateWizard.Toolsets;
using Xunit;

namespace SoldaTor.OperateWizard.Tests;

/// <summary>
/// CadToolsetsViewModel cannot load under Mono (its static PageIcons reads CadCraftIcon, a
/// FrameworkElement), so these follow SelectLayoutLispFile through the reader it calls.
/// </summary>
public class ToolboxTests
{
    private const string Lisp = ";; 标注工具\n(defun c:BZ () (princ \"标注\"))\n'(defun c:Quoted () nil)\n(DEFUN C:zhouhao (/ a) (setq a 1))\n";

    [Theory]
    [InlineData(65001)]
    [InlineData(936)]
    public void LocalLispFileGivesItsCommands(int codePage)
    {
        using var fixture = new Fixture();
        var encoding = codePage == 936 ? CodePagesEncodingProvider.Instance.GetEncoding(936)! : new UTF8Encoding(false);
        var path = Path.Combine(fixture.Folder, "工具.lsp");
        File.WriteAllText(path, Lisp, encoding);

        Assert.True(ToolboxLispFile.TryNormalizePath(path, out var normalized));
        Assert.Equal(new[] { "BZ", "zhouhao" }, ToolboxLispReader.ReadCommandNames(normalized));
        Assert.Equal("user:bz", ToolboxCommandCatalog.GetCommandId(ToolboxCommandSource.LocalLisp, "BZ"));
    }

    [Fact]
    public void NonLispPathIsRefused()
    {
        using var fixture = new Fixture();
        var path = Path.Combine(fixture.Folder, "工具.txt");
        File.WriteAllText(path, Lisp);

        Assert.False(ToolboxLispFile.TryNormalizePath(path, out _));
        Assert.Throws<InvalidOperationException>(() => ToolboxLispReader.ReadCommandNames(path));
    }
}
