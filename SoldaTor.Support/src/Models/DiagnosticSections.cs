/*
 * Defines the section ids and builds a fresh section array per call, in display order; only cad
 * and libraries count as CAD sections, and both start with a not-run reason.
 */
using OpsTools.Models;

namespace SoldaTor.Support.Models;

public static class DiagnosticSections {
    public const string System="system", Hardware="hardware", CadInventory="cad-inventory", Cad="cad", DotNet="dotnet", WebView2="webview2", Libraries="libraries";
    public static bool IsCad(string id)=>id==Cad||id==Libraries;

    public static DiagnosticSection[] Create()=>new[]{
        new DiagnosticSection{Id=DotNet,Title="运行库 (.NET / VC++)"},
        new DiagnosticSection{Id=WebView2,Title="WebView2 控件"},new DiagnosticSection{Id=CadInventory,Title="已安装 CAD"},new DiagnosticSection{Id=System,Title="操作系统"},
        new DiagnosticSection{Id=Hardware,Title="硬件配置"},new DiagnosticSection{Id=Cad,Title="CAD 加载排查",NotRunReason="本轮未执行 CAD 加载排查。"},
        new DiagnosticSection{Id=Libraries,Title="CAD 共用文件",NotRunReason="本轮未执行 CAD 加载排查。"}};
}
