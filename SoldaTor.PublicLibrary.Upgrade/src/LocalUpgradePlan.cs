/*
 * Holds what a schema-1 to schema-2 Local upgrade needs: the resolved roots, the captured source
 * inventory and a fingerprint of it taken at construction, plus a result type pairing a plan with
 * the converted records.
 */
using System; using System.Collections.Generic; using System.Linq;
using SoldaTor.PublicLibrary.Contracts; using System.Text.Json; namespace SoldaTor.PublicLibrary.Upgrade; public sealed class LocalUpgradePlan {
internal LocalUpgradePlan(string sourceId,string sourceRoot,string candidateRoot,Dictionary<string,string> inputInventory){SourceId=sourceId;SourceRoot=sourceRoot;CandidateRoot=candidateRoot;InputInventory=inputInventory;InputFingerprint=Fingerprint(inputInventory);}
public string SourceId{get;} public string SourceRoot{get;} public string CandidateRoot{get;} public int FromSchemaVersion=>1; public int ToSchemaVersion=>2; public string InputFingerprint{get;} internal Dictionary<string,string> InputInventory{get;}
/// <summary>
/// Entries are sorted by ordinal key and serialized as an array of [path, value] pairs before
/// hashing, so the fingerprint does not depend on dictionary order.
/// </summary>
internal static string Fingerprint(Dictionary<string,string> inventory)=>ResourceJson.Sha256(JsonSerializer.SerializeToUtf8Bytes(inventory.OrderBy(entry=>entry.Key,StringComparer.Ordinal).Select(entry=>new[]{entry.Key,entry.Value}).ToArray()));
}
public sealed class LocalUpgradeResult { internal LocalUpgradeResult(LocalUpgradePlan plan,IReadOnlyList<SoldaTor.PublicLibrary.Core.ResourceRecord> resources){Plan=plan;Resources=resources;} public LocalUpgradePlan Plan{get;} public IReadOnlyList<SoldaTor.PublicLibrary.Core.ResourceRecord> Resources{get;} }
