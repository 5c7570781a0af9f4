/*
 * Depth-first topological sort of block names with case-insensitive keys: each name is emitted
 * after all of its dependencies, and a cycle throws.
 */
namespace Alrato.CAD.Kit.Blocks.ImportCollision.Calculation;

/// <summary>创建依赖最先的块定义顺序。</summary>
public static class BlockImportGraph {
    public static IReadOnlyList<string> DependencyOrder(IReadOnlyDictionary<string, IReadOnlyList<string>> dependencies) {
        if (dependencies == null) throw new ArgumentNullException(nameof(dependencies));
        var normalized = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
        // Add throws when two keys differ only by case.
        foreach (var d in dependencies) normalized.Add(d.Key, d.Value);
        // 1 marks a name on the current path and 2 a finished name; an absent name is unvisited.
        var state = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var result = new List<string>();
        foreach (var name in normalized.Keys) Visit(name);
        return result.AsReadOnly();
        void Visit(string name) {
            if (state.TryGetValue(name, out var value)) {
                // Meeting a name still marked 1 is a back edge: A→B→A throws and names A.
                if (value == 1) throw new InvalidOperationException("块定义存在循环依赖：" + name);
                return;
            }
            state.Add(name, 1);
            // Dependencies that are not keys are still emitted as leaves: {A:[B]} yields B, A.
            if (normalized.TryGetValue(name, out var deps)) {
                foreach (var d in deps) Visit(d);
            }
            state[name] = 2;
            result.Add(name);
        }
    }
}
