/*
 * Plans block definition names for rename and copy without opening a drawing. It checks requests
 * against the set of occupied names, ignoring case, and returns one name change per affected
 * definition. Rename rejects missing sources, repeated sources or targets, and targets held by
 * definitions that are not being renamed. It then reserves an extra "__rename_" name for each
 * source whose name really changes. Copy maps the root to the new name and, under
 * IndependentClosure, gives each nested definition its own reserved "__copy_" name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alrato.CAD.Kit.Blocks.DefinitionManagement.Models;

namespace Alrato.CAD.Kit.Blocks.DefinitionManagement.Calculation;

public static class BlockDefinitionNamePlanner
{
    public static void ValidateName(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Length > 255 || name[0] == '*' ||
            name.IndexOf('|') >= 0 || name.Any(char.IsControl))
            throw new ArgumentException("块名称为空、过长、属于保留名称或包含非法控制字符。", nameof(name));
    }

    public static IReadOnlyList<BlockDefinitionNameChange> Rename(
        IEnumerable<string> occupied, IEnumerable<BlockDefinitionRename> changes)
    {
        if (occupied is null) throw new ArgumentNullException(nameof(occupied));
        if (changes is null) throw new ArgumentNullException(nameof(changes));
        // Names compare ignoring case, so "Door" and "DOOR" count as the same definition.
        var names = new HashSet<string>(occupied, StringComparer.OrdinalIgnoreCase);
        var requests = changes.ToArray();
        if (requests.Length == 0 || requests.Any(x => x is null))
            throw new ArgumentException("重命名列表为空或包含空项。");
        foreach (var request in requests)
        {
            ValidateName(request.SourceName);
            ValidateName(request.TargetName);
            if (!names.Contains(request.SourceName))
                throw new ArgumentException("源定义不存在：" + request.SourceName);
        }
        // Rewrites each source to the spelling held in the occupied set. For example, a request
        // for "door" becomes "Door" when the drawing holds "Door".
        var originalCase = names.ToDictionary(x => x, x => x, StringComparer.OrdinalIgnoreCase);
        requests = [.. requests.Select(x => x with { SourceName = originalCase[x.SourceName] })];
        var sources = new HashSet<string>(requests.Select(x => x.SourceName), StringComparer.OrdinalIgnoreCase);
        if (sources.Count != requests.Length ||
            requests.Select(x => x.TargetName).Distinct(StringComparer.OrdinalIgnoreCase).Count() !=
            requests.Length)
            throw new ArgumentException("源名称重复或多个源映射到同一目标。");
        // A target may already exist only if that definition is itself being renamed away, which
        // allows swaps such as A→B together with B→A.
        foreach (var request in requests)
            if (names.Contains(request.TargetName) && !sources.Contains(request.TargetName))
                throw new ArgumentException("目标名称已被其他定义占用：" + request.TargetName);

        // The reservation is seeded with both existing and target names, so reserved names clash
        // with neither.
        Common.BlockNameReservation allocator =
            new(names.Concat(requests.Select(x => x.TargetName)), "__rename_");
        // An entry whose source and target are equal ordinally gets an empty third name. A
        // case-only change such as "door"→"Door" still gets a reserved one.
        return Array.AsReadOnly([.. requests.Select(x => new BlockDefinitionNameChange(
            x.SourceName, x.TargetName,
            StringComparer.Ordinal.Equals(x.SourceName, x.TargetName)
                ? ""
                : allocator.Allocate(x.SourceName)))]);
    }

    public static IReadOnlyList<BlockDefinitionNameChange> Copy(
        IEnumerable<string> occupied, string root, string target,
        IEnumerable<string> nested, BlockNestedCopyPolicy policy)
    {
        ValidateName(root); ValidateName(target);
        if (!Enum.IsDefined(typeof(BlockNestedCopyPolicy), policy))
            throw new ArgumentOutOfRangeException(nameof(policy));
        var names = new HashSet<string>(occupied ?? throw new ArgumentNullException(nameof(occupied)),
            StringComparer.OrdinalIgnoreCase);
        // Unlike Rename, the new name must be entirely unused.
        if (names.Contains(target)) throw new ArgumentException("新块名称已占用：" + target);
        // The root entry never needs a reserved third name.
        List<BlockDefinitionNameChange> result = [new(root, target, "")];
        Common.BlockNameReservation reserved =
            new(names.Concat([target]), "__copy_");
        if (policy == BlockNestedCopyPolicy.IndependentClosure)
        {
            // Nested names are de-duplicated ignoring case, the root is dropped and the rest are
            // sorted. Allocation order, and so the generated names, therefore do not depend on
            // input order.
            foreach (var name in nested.Distinct(StringComparer.OrdinalIgnoreCase)
                         .Where(x => !StringComparer.OrdinalIgnoreCase.Equals(x, root))
                         .OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                ValidateName(name);
                result.Add(new(name, reserved.Allocate(name), ""));
            }
        }
        return result.AsReadOnly();
    }
}
