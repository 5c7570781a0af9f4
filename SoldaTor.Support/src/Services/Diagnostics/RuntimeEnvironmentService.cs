/*
 * Checks the runtimes the product and its CAD plug-ins depend on, recording each as
 * RuntimeEvidence in a DiagnosticSection with a Status and, for Problem, Unknown or Risk, a
 * finding. CollectDotNet first inspects the installed client, which can switch RequiresFramework48
 * on, then reads .NET Framework, the VC++ runtime and a .NET 8 reference inventory.
 * CollectCadDotNet checks runtimes declared in session.RuntimeRequirements, and CollectWebView2
 * checks WebView2. Inventory reads go through RuntimeInventory; where this class sets a status
 * after a failed read, it is Unknown.
 */
using SoldaTor.Support.Constants;
using SoldaTor.Support.Models;
using OpsTools.Models;
using OpsTools.Services.Diagnostics;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
namespace SoldaTor.Support.Services.Diagnostics;

public sealed class RuntimeEnvironmentService {
    /// <summary>
    /// Compared as a System.Version, so 14.0.23026 falls short while 14.0.24210 and above pass.
    /// </summary>
    private static readonly Version MinimumVcRedistVersion = new(14, 0, 24210);

    public void CollectDotNet(DiagnosticSessionSnapshot session,DiagnosticSection section){
        // Runs before ReadFramework because a managed client makes Framework 4.8 required; |=
        // keeps a true already set.
        session.Context.RequiresFramework48|=CollectClientDotNet(session.Context.InstallRoot,section);
        // Inserted at index 0 so Framework evidence comes before the client runtimes added just
        // above.
        var r=ReadFramework(session.Context.RequiresFramework48);section.Runtimes.Insert(0,r);
        if(r.Status is DiagnosticStatus.Problem or DiagnosticStatus.Unknown)section.Finding("Framework48",r.Name,r.Status,r.Error.Length>0?"运行环境信息读取未完成。":"未检测到产品所需的 .NET Framework 4.8 或更高版本。",r.Error.Length>0?"重新检查；仍失败时将报告交给技术支持。":"请安装 .NET Framework 4.8 或更高版本，再重新检查。",r.Error,required:true);
        CollectVcRedist(session, section, RuntimeInventory.ReadVcRedist());
        foreach(var n in new[]{"Microsoft.NETCore.App","Microsoft.WindowsDesktop.App"}){
            var m=ReadModern(n,8,false);m.IsReferenceInventory=true;m.Status=DiagnosticStatus.Information;m.Scope="本机全局运行时参考；具体要求以所选 CAD 的运行时声明为准。";
            // A read error replaces Version with placeholder text and adds an Information finding
            // that is not required.
            if(m.Error.Length>0){m.Version="参考信息读取未完成";section.Finding("ModernInventory",m.Name+"参考信息读取未完成",DiagnosticStatus.Information,"未能读取部分运行时参考信息，其他检查结果仍可使用。","需要进一步分析时，将报告交给技术支持。",m.Error,required:false);}
            section.Runtimes.Add(m);
        }
    }

    /// <summary>
    /// Returns true only when the executable is a managed assembly named SoldaTor.Client. A
    /// native executable falls through to the runtimeconfig check. An empty root returns false with
    /// no finding. Any exception, including an identity mismatch, becomes one Unknown finding
    /// instead of propagating.
    /// </summary>
    public static bool CollectClientDotNet(string root,DiagnosticSection section){
        if(root.Length==0)return false;
        // Both paths sit under the Client folder of the install root.
        var exe=Path.Combine(root,"Client","SoldaTor.Client.exe");
        var config=Path.Combine(root,"Client","SoldaTor.Client.runtimeconfig.json");
        try{
            if(File.Exists(exe)){
                try{
                    // A mismatched name throws into the outer catch, which records one Unknown
                    // finding and returns false.
                    if(AssemblyName.GetAssemblyName(exe).Name!="SoldaTor.Client")throw new InvalidDataException("客户端程序集身份不匹配。");
                    return true;
                }catch(BadImageFormatException){
                    // Native executables are valid client installations, but do not
                    // contain the managed runtimeconfig that identifies the .NET host.
                    if(!File.Exists(config))throw new InvalidDataException("无法识别客户端托管身份，且缺少运行时声明。");
                }
            }else if(!File.Exists(config)){
                // Neither file present means there is no client to inspect, so false with no
                // finding.
                return false;
            }
            // Files over 1 MiB (1,048,576 bytes) are refused before being read into memory.
            if(new FileInfo(config).Length>1024*1024)throw new InvalidDataException("客户端运行时声明过大。");
            var requirements=RuntimeConfigReader.Read(File.ReadAllBytes(config),config);
            // An empty requirement list is treated as unreadable, not as needing nothing.
            if(requirements.Count==0)throw new InvalidDataException("客户端运行时声明没有框架信息。");
            foreach(var requirement in requirements){
                // Package-provided runtimes are only noted as a value; nothing is checked on disk.
                if(requirement.ProvidedByPackage){
                    section.Value("客户端运行时",requirement.Name+" "+requirement.Version+"（声明由安装包携带，未据此核验文件完整性）");
                    continue;
                }
                // Only the two shared frameworks with a parseable version are accepted; anything
                // else ends the loop via the catch, keeping runtimes already added.
                if(!Version.TryParse(requirement.Version,out var parsed)||(requirement.Name!="Microsoft.NETCore.App"&&requirement.Name!="Microsoft.WindowsDesktop.App")){
                    throw new InvalidDataException("无法识别客户端运行时声明："+requirement.Name+" "+requirement.Version);
                }
                // Reads installed runtimes of the required major; EvaluateClientRuntime then sets
                // Status against the exact minimum.
                var runtime=RuntimeInventory.ReadModern(requirement.Name,parsed.Major);
                EvaluateClientRuntime(requirement,runtime);
                section.Runtimes.Add(runtime);
                if(runtime.Status is DiagnosticStatus.Problem or DiagnosticStatus.Unknown)
                    section.Finding("ClientRuntime","客户端运行环境",runtime.Status,runtime.Status==DiagnosticStatus.Unknown?"客户端所需运行时的安装记录读取未完成。":"未检测到满足客户端声明的 x64 运行时："+requirement.Name+" "+requirement.Version+"。","请核对对应微软下载页，处理后重新检查。",config+"\n"+runtime.Error,required:true);
            }
        }catch(Exception exception){
            section.Finding("ClientRuntime","客户端运行环境要求待核实",DiagnosticStatus.Unknown,"客户端运行时声明读取未完成。","保留报告及当前安装包版本供技术支持核对。",config+"\n"+exception.Message,required:true);
        }
        // Reached after the runtimeconfig path or any caught error, so only the managed-assembly
        // check returns true.
        return false;
    }

    /// <summary>
    /// Checks run in this order: read error gives Unknown, not installed gives Problem, an
    /// unparseable installed version gives Unknown. Passed needs the same major and at least the
    /// required version. For example, if 8.0.5 is required, 8.0.11 passes while 8.0.2 and 9.0.0 are
    /// Problem.
    /// </summary>
    public static void EvaluateClientRuntime(RuntimeRequirement requirement,RuntimeEvidence runtime){
        // CollectClientDotNet has parsed this version already before calling; an unparseable one
        // throws here.
        if(!System.Version.TryParse(requirement.Version,out var required))throw new InvalidDataException("运行时最低版本无效。");
        bool versionParsed=System.Version.TryParse(runtime.Version,out var actual);
        runtime.Scope="客户端声明需要 "+requirement.Name+" "+requirement.Version+" 或同版本族的更新补丁；与 CAD 自带运行时分别判断。";
        runtime.IsReferenceInventory=false;
        runtime.Status=runtime.Error.Length>0?DiagnosticStatus.Unknown:!runtime.Installed?DiagnosticStatus.Problem:!versionParsed?DiagnosticStatus.Unknown:actual>=required&&actual.Major==required.Major?DiagnosticStatus.Passed:DiagnosticStatus.Problem;
        // An install is offered only for Problem, not for Unknown.
        runtime.InstallationAvailable=runtime.Status==DiagnosticStatus.Problem;
    }

    public static void CollectVcRedist(DiagnosticSessionSnapshot session,DiagnosticSection section,RuntimeEvidence item){
        // Product throws ArgumentException for any product id other than that of Current.
        var required=DiagnosticProfiles.Product(session.Context.ProductId).RequiresVcRedist;
        // A leading v is stripped: "v14.38.33130.0" parses and passes against 14.0.24210.
        bool versionParsed=System.Version.TryParse(item.Version.TrimStart('v', 'V'),out var actual);
        item.Scope=required?"产品共用原生库的基础运行环境；满足此项不证明具体 CAD 依赖已配套。":"通用环境记录。";
        // Checked in order: read error Unknown, not required Information, not installed Problem,
        // unparseable Unknown, then the version threshold.
        item.Status=item.Error.Length>0?DiagnosticStatus.Unknown:!required?DiagnosticStatus.Information:!item.Installed?DiagnosticStatus.Problem:!versionParsed?DiagnosticStatus.Unknown:actual>=MinimumVcRedistVersion?DiagnosticStatus.Passed:DiagnosticStatus.Problem;
        item.InstallationAvailable=required&&item.Status==DiagnosticStatus.Problem;
        section.Runtimes.Add(item);
        if(item.Status is DiagnosticStatus.Problem or DiagnosticStatus.Unknown)
            section.Finding("VcRedist",item.Name,item.Status,
                item.Status==DiagnosticStatus.Unknown?"VC++ 运行库登记或版本读取未完成。":$"未检测到满足基础要求的 x64 VC++ 运行库（最低 {MinimumVcRedistVersion}）。",
                item.Status==DiagnosticStatus.Unknown?"重新检查；仍失败时将报告交给技术支持。":"请打开对应微软页面，处理后重新检查。具体 CAD 依赖仍需单独排查。",
                item.Error,required:true);
    }

    public void CollectCadDotNet(DiagnosticSessionSnapshot session,DiagnosticSection section){
        // Deduplicates by name and major, so 8.0.1 and 8.0.11 of Microsoft.NETCore.App give one
        // check.
        var requests = new HashSet<(string name, int major)>();
        foreach(var requirement in session.RuntimeRequirements){
            if(requirement.ProvidedByPackage)continue;
            if(!Version.TryParse(requirement.Version,out var version) || (requirement.Name!="Microsoft.NETCore.App" && requirement.Name!="Microsoft.WindowsDesktop.App")){
                // Each unrecognized requirement gets its own Unknown finding and is left out of
                // the checks.
                section.Finding("RuntimeContract","CAD 运行环境要求读取未完成",DiagnosticStatus.Unknown,"安装文件中的运行环境声明暂无法识别。","请将报告交给技术支持核实。",requirement.Name+" "+requirement.Version,required:true);
                continue;
            }
            requests.Add((requirement.Name,version.Major));
        }
        // Checked by ascending major, then name, so evidence order does not depend on declaration
        // order.
        foreach(var request in requests.OrderBy(request=>request.major).ThenBy(request=>request.name)){
            bool required = session.RuntimeRequirements.Any(requirement => !requirement.ProvidedByPackage && requirement.Name==request.name && Version.TryParse(requirement.Version,out var version) && version.Major==request.major);
            var runtime=ReadModern(request.name,request.major,required);
            section.Runtimes.Add(runtime);
            // A missing runtime is Risk here rather than Problem, since the finding text allows
            // that the CAD may carry its own runtime.
            if(runtime.Status is DiagnosticStatus.Risk or DiagnosticStatus.Unknown)
                section.Finding("ModernRuntime",runtime.Name,runtime.Status,runtime.Error.Length>0?"运行环境信息读取未完成。":"未检测到安装文件声明的全局运行时；CAD 可能使用自身携带的运行时。","请将报告交给技术支持核实 CAD 的实际运行时来源，再决定是否需要安装。",runtime.Error,required:true);
        }
    }

    public void CollectWebView2(DiagnosticSessionSnapshot session,DiagnosticSection section){
        var evidence = ReadWebView2();
        // Read error Unknown; installed Information; missing gives Risk only when the context says
        // the product uses WebView2, otherwise Information.
        evidence.Status=evidence.Error.Length>0?DiagnosticStatus.Unknown:evidence.Installed?DiagnosticStatus.Information:session.Context.UsesWebView2?DiagnosticStatus.Risk:DiagnosticStatus.Information;
        // An install is offered only when WebView2 is needed, missing and read without error.
        evidence.InstallationAvailable=session.Context.UsesWebView2&&!evidence.Installed&&evidence.Error.Length==0;
        section.Runtimes.Add(evidence);
        if(evidence.Status is DiagnosticStatus.Risk or DiagnosticStatus.Unknown)
            section.Finding("WebView2","WebView2 客户端运行环境",evidence.Status,evidence.Error.Length>0?"WebView2 运行环境信息读取未完成。":"未检测到 WebView2，客户端内嵌网页功能可能无法使用。",evidence.Error.Length>0?"重新检查；仍失败时将报告交给技术支持。":"需要使用内嵌网页功能时，请安装 WebView2 后重新检查。",evidence.Error,required:true);
        // The usage note is added whatever the status.
        section.Value("用途","用于客户端内嵌网页功能。");
    }

    private static RuntimeEvidence ReadFramework(bool required){
        var evidence=RuntimeInventory.ReadFramework();
        evidence.Scope=required?"产品客户端或经典 CAD 插件需要此运行环境。":"通用环境记录。";
        // On a read error the status from RuntimeInventory is kept and no install is offered here.
        if(evidence.Error.Length==0){
            evidence.Status=required?(evidence.Installed?DiagnosticStatus.Passed:DiagnosticStatus.Problem):DiagnosticStatus.Information;
            evidence.InstallationAvailable=required&&!evidence.Installed;
        }
        return evidence;
    }
    /// <summary>
    /// A missing declared runtime is Risk. This path never yields Passed or Problem.
    /// </summary>
    private static RuntimeEvidence ReadModern(string framework,int major,bool required){
        var evidence=RuntimeInventory.ReadModern(framework,major);
        evidence.Scope=required?"安装文件声明此版本族；需结合 CAD 自身运行时核实。":"通用环境记录。";
        // As in ReadFramework, a read error leaves the status as RuntimeInventory set it.
        if(evidence.Error.Length==0)evidence.Status=required&&!evidence.Installed?DiagnosticStatus.Risk:DiagnosticStatus.Information;
        return evidence;
    }
    /// <summary>
    /// These three members pass straight through to RuntimeInventory.
    /// </summary>
    public static string LatestVersion(IEnumerable<string> names,int major) => RuntimeInventory.LatestVersion(names,major);
    public static bool ValidWebViewVersion(string value) => RuntimeInventory.ValidWebViewVersion(value);
    private static RuntimeEvidence ReadWebView2() => RuntimeInventory.ReadWebView2();
}
