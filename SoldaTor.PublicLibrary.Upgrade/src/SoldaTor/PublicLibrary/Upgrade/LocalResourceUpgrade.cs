/*
 * Upgrades a Local library from schema 1 to schema 2 into a new directory without writing to the
 * source. Plan validates the paths and source format and fingerprints an inventory of the source.
 * CreateCandidate compares a fresh fingerprint before handing off to ResourceFormatConverter. The
 * converter rewrites each resource, saves everything into a hidden staging folder and rechecks the
 * source. Only then does it rename the staging folder to the candidate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using SoldaTor.PublicLibrary.Contracts;
using SoldaTor.PublicLibrary.Core;

namespace SoldaTor.PublicLibrary.Upgrade;

/// <summary>Creates a verified native schema-2 Local candidate beside an unchanged schema-1 source.</summary>
public sealed class LocalResourceUpgrade {
    /// <summary>Preview a caller-selected Local candidate path without writing anything.</summary>
    public LocalUpgradePlan Plan(string sourceId, string sourceRoot, string candidateRoot) {
        string source = Path.GetFullPath(sourceRoot); string candidate = Path.GetFullPath(candidateRoot);
        if (!Directory.Exists(source)) throw new DirectoryNotFoundException("原公共库目录不存在。");
        LibraryProductIsolation.ValidateConversionTarget(source, candidate);
        PhysicalLibraryPath.RejectLinkedAncestors(source); PhysicalLibraryPath.RejectLinkedAncestors(candidate);
        // The candidate must be a fresh path; an existing file or directory of that name is
        // refused rather than merged or overwritten.
        if (Directory.Exists(candidate) || File.Exists(candidate)) throw new ResourceContractException("升级候选目录已经存在，请选择新的目录。");
        SourceFormatInspection inspection=SourceFormatInspector.Inspect(source);
        if (inspection.Problems.Count>0) throw new ResourceContractException("原资料含损坏或无法读取的资源，不能自动升级："+string.Join("；",inspection.Problems));
        // Only a source that needs migration and whose inspection lists exactly one schema
        // version, 1, passes; mixed or already-migrated sources are refused.
        if (inspection.State!=SourceFormatState.NeedsMigration || inspection.SchemaVersions.Count!=1 || inspection.SchemaVersions[0]!=1) throw new ResourceContractException("此来源没有受支持的 Local 升级路径；仅能将完整 schema 1 资料转换为 schema 2。");
        if (CloudLibraryRegistration.Exists(source)) throw new ResourceContractException("Cloud 工作副本需要连同真实基线转换，不能按 Local 资料升级。");
        // Capturing the inventory also re-checks the root layout, so unexpected entries or pending
        // transactions fail here, before any plan exists.
        return new LocalUpgradePlan(sourceId,source,candidate,ResourceFormatConverter.CaptureInventory(source));
    }
    /// <summary>Convert a plan returned by Plan, verifying the unchanged source before and after candidate construction.</summary>
    public LocalUpgradeResult CreateCandidate(LocalUpgradePlan plan) {
        if (plan==null) throw new ArgumentNullException(nameof(plan));
        // The source inventory is captured again and fingerprinted; any file or directory added,
        // removed or rehashed since Plan gives a different fingerprint and stops before anything
        // is written.
        if (LocalUpgradePlan.Fingerprint(ResourceFormatConverter.CaptureInventory(plan.SourceRoot))!=plan.InputFingerprint) throw new SoldaTor.PublicLibrary.Core.ResourceChangedException("原资料在制定升级计划后变化，请重新检查；旧资料未修改。");
        var resources=new ResourceFormatConverter().ConvertToCandidate(plan.SourceId,plan.SourceRoot,plan.CandidateRoot);
        return new LocalUpgradeResult(plan,resources);
    }
}

/// <summary>Explicit, validated schema-1 to schema-2 conversion. It never modifies files at the original root.</summary>
internal sealed class ResourceFormatConverter {
    /// <summary>Returns the converted candidate records. The original root and existing source files are never written.</summary>
    public IReadOnlyList<Core.ResourceRecord> ConvertToCandidate(string sourceId,string originalRoot,string candidateRoot) {
        string original=Path.GetFullPath(originalRoot), candidate=Path.GetFullPath(candidateRoot);
        LibraryProductIsolation.ValidateConversionTarget(original,candidate);
        PhysicalLibraryPath.RejectLinkedAncestors(original); PhysicalLibraryPath.RejectLinkedAncestors(candidate);
        if (!Directory.Exists(original)) throw new DirectoryNotFoundException("原公共库目录不存在。");
        if (Directory.Exists(candidate) || File.Exists(candidate)) throw new ResourceContractException("转换目标已经存在，请选择新的目录。");
        // The initial inventory is compared at the end with a fresh one; sourceSnapshot separately
        // holds a hash for every file read or copied, keyed by full path.
        var initialInventory=CaptureInventory(original); var sourceSnapshot=new Dictionary<string,string>(StringComparer.Ordinal); var requests=new List<ResourceSaveRequest>();
        // An absent kind root is skipped, but loose files directly inside a root are refused,
        // since each resource must be its own folder.
        foreach(string kind in ResourceLayout.Kinds){ string root=Path.Combine(original,ResourceLayout.Root(kind)); if(!Directory.Exists(root))continue; PhysicalLibraryPath.RejectLinkedAncestors(root); if(Directory.EnumerateFiles(root).Any()) throw new ResourceContractException("原资源根目录含不支持的文件："+root);
            foreach(string dir in Directory.EnumerateDirectories(root)){ PhysicalLibraryPath.RejectLinkedAncestors(dir); string resourceId=Path.GetFileName(dir); ResourceLayout.DirectoryPath(kind,resourceId); if(Directory.EnumerateDirectories(dir).Any()) throw new ResourceContractException("原资源含不支持的子目录。");
                // The strict UTF-8 decoder throws on invalid byte sequences instead of
                // substituting replacement characters, so malformed text cannot reach the
                // converted JSON.
                string jsonPath=Path.Combine(dir,"resource.json"); byte[] jsonBytes=File.ReadAllBytes(jsonPath); if(jsonBytes.Length>ResourceJson.MaxMetadataBytes) throw new ResourceContractException("原 JSON 超过大小限制。"); sourceSnapshot.Add(jsonPath,ResourceJson.Sha256(jsonBytes)); var strictUtf8=new System.Text.UTF8Encoding(false,true); string text=strictUtf8.GetString(jsonBytes);
                // JsonDocument keeps repeated property names, so duplicates are found here before
                // the node parse below sees the text; nesting deeper than 32 levels fails to
                // parse.
                using(var duplicateCheck=JsonDocument.Parse(text,new JsonDocumentOptions{MaxDepth=32})) RejectDuplicateProperties(duplicateCheck.RootElement,"$");
                // A missing schemaVersion yields null, which is not equal to 1, so it is refused;
                // a resource that already has representations is refused too.
                var node=System.Text.Json.Nodes.JsonNode.Parse(text)!.AsObject(); if(node["schemaVersion"]?.GetValue<int>()!=1 || node.ContainsKey("representations")) throw new ResourceContractException("仅支持显式转换 schemaVersion 1 的资源。");
                // Kinds other than panel must carry drawing.dwg, and any other file in the
                // resource folder is refused.
                node["schemaVersion"]=2; node["representations"]=new System.Text.Json.Nodes.JsonObject(); var resource=ResourceJson.Parse(node.ToJsonString(),kind,resourceId); string? dwg=kind=="panel"?null:Path.Combine(dir,"drawing.dwg"); if(dwg!=null&&!File.Exists(dwg)) throw new ResourceContractException("原资料缺少 DWG，不能在转换中静默忽略："+dir); foreach(string file in Directory.EnumerateFiles(dir)){ PhysicalLibraryPath.RejectLinkedAncestors(file); if(file!=jsonPath&&file!=dwg) throw new ResourceContractException("原资源含不支持的文件："+file); sourceSnapshot[file]=ResourceStore.FileHash(file); }
                requests.Add(new ResourceSaveRequest(resource,null,dwg));
            }
        }
        if(requests.Count==0) throw new ResourceContractException("原目录没有可转换的资源。");
        // Records are written to a randomly named hidden folder beside the candidate, so the
        // candidate path only comes into being after every check below passes.
        string staging=Path.Combine(Path.GetDirectoryName(candidate)!,".soldator-up-"+Guid.NewGuid().ToString("N")); LibraryProductIsolation.ValidateConversionTarget(original,staging); Directory.CreateDirectory(staging); var store=new ResourceStore(); store.Save(sourceId,staging,requests);
        // After saving, each snapshotted source file must still exist with its original hash; a
        // file changed while being copied fails here.
        foreach(var pair in sourceSnapshot) { if(!File.Exists(pair.Key)||ResourceStore.FileHash(pair.Key)!=pair.Value) throw new SoldaTor.PublicLibrary.Core.ResourceChangedException("原资料在转换期间变化，候选目录未启用："+pair.Key); }
        // The whole tree is compared as well, which catches files or folders added or removed
        // during conversion that the per-file snapshot does not cover.
        var rechecked=CaptureInventory(original); if(initialInventory.Count!=rechecked.Count || initialInventory.Any(pair=>!rechecked.TryGetValue(pair.Key,out string? value)||value!=pair.Value)) throw new SoldaTor.PublicLibrary.Core.ResourceChangedException("原资料的文件或目录集合在转换期间变化，候选目录未启用。");
        // Reading the staged library back validates what the store actually wrote before it is
        // exposed.
        var result=store.Read(sourceId,staging); if(!result.IsValid) throw new ResourceContractException("转换候选库无效："+string.Join("；",result.Errors));
        Directory.Move(staging,candidate);
        // The records returned are read from the final location after the rename.
        return store.Read(sourceId,candidate).Resources;
    }
    /// <summary>
    /// Maps each full path to a file hash, or "directory" for folders, throwing on any entry that
    /// is not a kind root or allowed .soldator content.
    /// </summary>
    internal static Dictionary<string,string> CaptureInventory(string source){
        var inventory=new Dictionary<string,string>(StringComparer.Ordinal); var dirs=new Stack<string>(); string[] known=ResourceLayout.Kinds.Select(ResourceLayout.Root).ToArray();
        // Under .soldator, recovery folders and the two lock files are allowed, and conversion.json is
        // hashed. A non-empty transactions folder or any other entry means pending work, so the
        // upgrade is refused.
        foreach(string path in Directory.EnumerateFileSystemEntries(source)){ PhysicalLibraryPath.RejectLinkedAncestors(path); string name=Path.GetFileName(path); if(!known.Any(kind=>String.Equals(kind,name,StringComparison.OrdinalIgnoreCase))) { if(String.Equals(name,".soldator",StringComparison.OrdinalIgnoreCase)&&Directory.Exists(path)) { if(CloudLibraryRegistration.Exists(source)) throw new ResourceContractException("Cloud 工作副本需要连同真实基线转换，不能按 Local 资料升级。"); foreach(string entry in Directory.EnumerateFileSystemEntries(path)){ PhysicalLibraryPath.RejectLinkedAncestors(entry); string childName=Path.GetFileName(entry); if(!(Directory.Exists(entry)&&String.Equals(childName,"recovery",StringComparison.OrdinalIgnoreCase))) { if(Directory.Exists(entry)&&String.Equals(childName,"transactions",StringComparison.OrdinalIgnoreCase)) { if(Directory.EnumerateFileSystemEntries(entry).Any()) throw new ResourceContractException("原资料含未完成的写入事务，请先恢复后再升级："+entry); } else if(File.Exists(entry)&&String.Equals(childName,"conversion.json",StringComparison.OrdinalIgnoreCase)) inventory.Add(entry,ResourceStore.FileHash(entry)); else if(!(File.Exists(entry)&&new[]{"resources.lock","attribute-editor.lock"}.Contains(childName,StringComparer.OrdinalIgnoreCase))) throw new ResourceContractException("原资料含待处理的同步或恢复登记，不能按 Local 资料升级："+entry); } } continue; }
            throw new ResourceContractException("原目录含不支持的文件或目录，不能在升级时静默丢弃："+path); } }
        foreach(string kind in ResourceLayout.Kinds){ string root=Path.Combine(source,ResourceLayout.Root(kind)); if(File.Exists(root)) throw new ResourceContractException("资源根目录指向文件。"); if(Directory.Exists(root)) dirs.Push(root); }
        // Traversal is depth-first with an explicit stack, and the limit is checked after each
        // added entry; one kind root with two resource folders of two files each gives 7 entries.
        while(dirs.Count>0){ string dir=dirs.Pop(); PhysicalLibraryPath.RejectLinkedAncestors(dir); inventory.Add(dir,"directory"); if(inventory.Count>100000) throw new ResourceContractException("原资料超过 100000 项，暂不能转换。"); foreach(string file in Directory.EnumerateFiles(dir)){PhysicalLibraryPath.RejectLinkedAncestors(file);inventory.Add(file,ResourceStore.FileHash(file)); if(inventory.Count>100000) throw new ResourceContractException("原资料超过 100000 项，暂不能转换。");} foreach(string child in Directory.EnumerateDirectories(dir)){PhysicalLibraryPath.RejectLinkedAncestors(child);dirs.Push(child);} }
        return inventory; }
    /// <summary>
    /// Recurses through objects and arrays, naming the path of the first repeated key;
    /// {"a":{"b":1,"b":2}} fails with $.a.b.
    /// </summary>
    private static void RejectDuplicateProperties(System.Text.Json.JsonElement element,string path){ if(element.ValueKind==System.Text.Json.JsonValueKind.Object){ var names=new HashSet<string>(StringComparer.Ordinal); foreach(var property in element.EnumerateObject()){ if(!names.Add(property.Name)) throw new ResourceContractException("原资源 JSON 字段重复："+path+"."+property.Name); RejectDuplicateProperties(property.Value,path+"."+property.Name); } } else if(element.ValueKind==System.Text.Json.JsonValueKind.Array){ foreach(var child in element.EnumerateArray()) RejectDuplicateProperties(child,path+"[]"); } }
}
