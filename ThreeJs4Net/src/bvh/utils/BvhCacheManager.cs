using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace ThreeJs4Net.bvh.utils;

/// <summary>
/// BVH 缓存管理器
/// 使用 ConditionalWeakTable 实现自动缓存，当 BufferGeometry 被 GC 时自动清理缓存
/// </summary>
public static class BvhCacheManager
{
    // 自动缓存：当 BufferGeometry 被回收时，自动清理对应的 GeometryBVH
    private static readonly ConditionalWeakTable<BufferGeometry, GeometryBVH> _cache = new ConditionalWeakTable<BufferGeometry, GeometryBVH>();

    /// <summary>
    /// 计算或获取已存在的 BVH（推荐使用）
    /// </summary>
    public static GeometryBVH ComputeBoundsTree(BufferGeometry geometry, BvhBuildOptions options = null)
    {
        // 1. 检查 geometry.BoundsTree（快速路径）
        if (geometry.BoundsTree != null) return geometry.BoundsTree;

        // 2. 检查缓存
        if (_cache.TryGetValue(geometry, out var bvh))
            return bvh;

        // 3. 构建新的 BVH
        if(options is null)
            options = new BvhBuildOptions();
        // The tree is built outside any lock. Two threads missing the cache at once may both build
        // one; GetValue keeps the first stored tree and returns it to both.
        return _cache.GetValue(geometry, g => new MeshBVH(g, options));
    }

    /// <summary>
    /// 释放 BVH（仅清理缓存，不强制释放 geometry）
    /// </summary>
    public static void DisposeBoundsTree(BufferGeometry geometry)
    {
        // Clears the tree held on the geometry itself as well as the cached one, so neither lookup
        // path returns a stale tree.
        geometry.DisposeBoundsTree();

        // 从缓存中移除（如果存在）
        _cache.Remove(geometry);
    }

    /// <summary>
    /// 获取已存在的 BVH
    /// </summary>
    public static GeometryBVH GetOrCreateBoundsTree(BufferGeometry geometry, BvhBuildOptions options = null)
    {
        return ComputeBoundsTree(geometry, options);
    }

    /// <summary>
    /// 检查是否有 BVH
    /// </summary>
    public static bool HasBoundsTree(BufferGeometry geometry)
    {
        // A tree attached directly to the geometry counts even when the cache holds nothing for
        // it.
        if (geometry.BoundsTree != null) return true;
        return _cache.TryGetValue(geometry, out _);
    }

    /// <summary>
    /// 清理所有缓存（通常不需要手动调用，ConditionalWeakTable.GC 会处理）
    /// </summary>
    public static void ClearAll()
    {
        // ConditionalWeakTable 没有直接清空方法
    }

    /// <summary>
    /// 获取缓存统计信息（用于调试）
    /// </summary>
    public static string GetCacheStatistics()
    {
        return "BVH Cache: ConditionalWeakTable (auto-clean by GC)";
    }
}
