/*
 * Turns scene nodes into boundary-representation solids: the node's LcSolid3d is converted first,
 * with a render-object path used when that yields nothing. World results place each Brep with the
 * element's own transform followed by the node's world matrix. Conversion failures and null inputs
 * end as empty lists or skipped entries rather than exceptions.
 */
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using AlbeDor.MathLib.Brep;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Core
{
    /// <summary>
    /// ModelNode 到 Brep 的映射工具类。
    /// </summary>
    public static class ModelNodeBrepMap
    {
        /// <summary>
        /// 将单个 ModelNode 解析为局部坐标下的 Brep 列表。
        /// </summary>
        public static List<Brep> GetBrepsFromNode(ModelNode node)
        {
            if (node == null) { return new List<Brep>(); }

            var breps = new List<Brep>();

            // A non-solid element or a failed conversion adds nothing here, which is what lets the
            // fallback below run.
            AddSolidBrep(breps, GetNodeSolid(node));

            if (breps.Count == 0)
            {
                var renderBreps = GetBrepsFromRenderObj(node);
                if (renderBreps is not null && renderBreps.Count > 0) { breps.AddRange(renderBreps); }
            }

            return breps;
        }

        /// <summary>
        /// 将单个 ModelNode 解析为世界坐标下的 Brep 列表。
        /// </summary>
        public static List<Brep> GetWorldBrepsFromNode(ModelNode node)
        {
            var localBreps = GetBrepsFromNode(node);
            if (localBreps.Count == 0) { return localBreps; }

            // An identity or missing matrix skips the transform, but both branches still return
            // Clone results instead of the list's own Brep objects, which for RhinoSolid3d and
            // BrepSolid3d are the instances the solid holds.
            var matrix = GetNodeBrepWorldMatrix(node);
            if (matrix == null || matrix.IsIdentity())
            {
                return localBreps.Select(brep => brep?.Clone()).Where(brep => brep != null).ToList();
            }

            return localBreps.Select(brep => brep?.Clone().ApplyMatrix4(matrix)).Where(brep => brep != null).ToList();
        }

        private static Solid3d GetNodeSolid(ModelNode node)
        {
            return (node?.Element3d as LcSolid3d)?.Solid3d;
        }

        private static Matrix4 GetNodeBrepWorldMatrix(ModelNode node)
        {
            if (node is null) { return null; }

            var matrix = new Matrix4();
            var hasMatrix = false;

            if (node.Element3d is LcSolid3d solidElement && solidElement.Transform3d?.Matrix != null)
            {
                matrix.Copy(solidElement.Transform3d.Matrix);
                hasMatrix = true;
            }

            // An identity world matrix is ignored. Premultiply makes the result World ×
            // Transform3d, so the element transform is applied first: a transform moving by
            // (10,0,0) under a world move of (0,5,0) places the Brep at (10,5,0).
            if (node.WorldMatrix is not null && !node.WorldMatrix.IsIdentity())
            {
                if (hasMatrix)
                {
                    matrix.Premultiply(node.WorldMatrix);
                }
                else
                {
                    matrix.Copy(node.WorldMatrix);
                    hasMatrix = true;
                }
            }

            // Null means neither matrix applies, which the caller treats like identity.
            return hasMatrix ? matrix : null;
        }

        private static void AddSolidBrep(List<Brep> breps, Solid3d solid)
        {
            var brep = ConvertSolidToBrep(solid);
            if (brep != null) { breps.Add(brep); }
        }

        private static List<Brep> GetBrepsFromRenderObj(ModelNode node)
        {
            return new List<Brep>();
        }

        /// <summary>
        /// 批量解析 ModelNode 集合，输出各节点及其 Brep 数组的列表。
        /// </summary>
        public static List<(ModelNode node, Brep[] breps)> GetBrepsFromNodes(IEnumerable<ModelNode> nodes)
        {
            var result = new List<(ModelNode node, Brep[] breps)>();
            if (nodes == null) { return result; }

            foreach (var node in nodes)
            {
                var breps = GetBrepsFromNode(node);
                // Null nodes and nodes without any Brep are left out, so the result can be shorter
                // than the input.
                if (breps.Count > 0) { result.Add((node, breps.ToArray())); }
            }
            return result;
        }

        /// <summary>
        /// 将 Solid3d 转换为 Brep（如已含 Brep 则直接返回）。
        /// </summary>
        public static Brep ConvertSolidToBrep(Solid3d solid)
        {
            if (solid == null) { return null; }

            // Rhino and Brep solids return their stored Brep as is, without conversion.
            if (solid is RhinoSolid3d rhinoSolid) { return rhinoSolid.Brep; }
            if (solid is BrepSolid3d brepSolid) { return brepSolid.Brep; }

            // Other solids go through the general converter with tolerance 1e-8; any exception
            // becomes null, so callers simply skip that solid.
            try { return Solid3dToBrepConverter.Convert(solid, 1e-8); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// 将一组 Solid3d 转换为 Brep 列表。
        /// </summary>
        public static List<Brep> ConvertSolidsToBreps(IEnumerable<Solid3d> solids)
        {
            var result = new List<Brep>();
            if (solids == null) { return result; }
            foreach (var solid in solids)
            {
                var brep = ConvertSolidToBrep(solid);
                if (brep != null) { result.Add(brep); }
            }
            return result;
        }
    }
}
