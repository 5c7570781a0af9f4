/*
 * Generates hidden-line drawings viewed along any ray direction by wrapping a ProjectionGenerator.
 * Each Generate and GenerateAsync overload does the same three steps. It builds a
 * ProjectionDirectionTransform from the requested direction and hands the world-to-projection
 * matrix to the inner generator, composed after any caller matrix. It then wraps the raw result,
 * the direction and the inverse matrix in a DirectedProjectionResult. That result turns its
 * visible or hidden edge sets into BufferGeometry and applies the projection-to-world matrix, so
 * callers get lines back in world coordinates. The three setting properties forward to the one
 * inner generator, so a value set on them applies to every later call on the same instance.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AlbeDor.MathLib;

namespace ThreeJs4Net.projection
{
    /// <summary>
    /// 将投影方向作为屏幕 +Z 的方向隐藏线生成器。
    /// </summary>
    /// <remarks>
    /// <para>
    /// 内部会按投影方向构造投影空间；变换在几何计算前应用。
    /// </para>
    /// <para>
    /// 公开方法中的 <c>solid</c>、<c>matrix</c> 与 <c>geometry</c> 都被视为模型/网格的
    /// 局部空间和点变换矩阵；系统会接在它们后面应用方向变换。世界坐标的线稿
    /// 通过结果对象的 GetVisibleLineGeometry 与 GetHiddenLineGeometry 取得。
    /// </para>
    /// </remarks>
    public class DirectedProjectionGenerator
    {
        /// <summary>
        /// The single inner generator is owned by this instance. The properties below read and
        /// write its settings directly, and every overload delegates to it, so there is no separate
        /// copy of the settings here.
        /// </summary>
        private readonly ProjectionGenerator _inner = new ProjectionGenerator();

        /// <summary>
        /// 时间预算上限（秒）。
        /// </summary>
        public double IterationTime
        {
            // The value is passed straight through to the inner generator as given. Reading it
            // back returns whatever the inner generator holds.
            get => _inner.IterationTime;
            set => _inner.IterationTime = value;
        }

        /// <summary>相邻三角面间的二面角阈值（度）。</summary>
        public double AngleThreshold
        {
            get => _inner.AngleThreshold;
            set => _inner.AngleThreshold = value;
        }

        /// <summary>
        /// 包含与闭合体自身曲面相交的隐藏轮廓线。
        /// </summary>
        public bool IncludeIntersectionEdges
        {
            get => _inner.IncludeIntersectionEdges;
            set => _inner.IncludeIntersectionEdges = value;
        }

        /// <summary>
        /// 将实体生成为指定投影方向下的隐藏线。
        /// </summary>
        public DirectedProjectionResult Generate(
            Solid3d solid,
            Vector3 projectionRayDirection,
            Action<double, string> onProgress = null)
        {
            // A new transform is built on every call from the requested direction. The forward and
            // inverse matrices both come from this one object, so the matrix used to generate and
            // the matrix used to map lines back always belong to the same direction.
            var transform = ProjectionDirectionTransform.FromRayDirection(projectionRayDirection);
            // With no caller matrix, the directional matrix alone maps the solid's points into
            // projection space. The solid's own coordinates are therefore treated as world
            // coordinates.
            var result = _inner.Generate(solid, transform.WorldToProjectionSpace, onProgress);
            // The result stores the direction as the caller passed it, not as derived by the
            // transform. It also stores the inverse matrix, which GetLineGeometry later uses to
            // return lines to world space.
            return new DirectedProjectionResult(result, projectionRayDirection, transform.ProjectionSpaceToWorld);
        }

        /// <inheritdoc cref="Generate(Solid3d, Vector3, Action{double, string})"/>
        public DirectedProjectionResult Generate(
            Solid3d solid,
            Matrix4 matrix,
            Vector3 projectionRayDirection,
            Action<double, string> onProgress = null)
        {
            var transform = ProjectionDirectionTransform.FromRayDirection(projectionRayDirection);
            // The caller matrix is placed on the right of the directional matrix. Each point is
            // therefore moved by the caller matrix first and only then turned into projection
            // space.
            var result = _inner.Generate(
                solid,
                ComposeInputMatrix(transform.WorldToProjectionSpace, matrix),
                onProgress);
            return new DirectedProjectionResult(result, projectionRayDirection, transform.ProjectionSpaceToWorld);
        }

        /// <inheritdoc cref="Generate(Solid3d, Vector3, Action{double, string})"/>
        public DirectedProjectionResult Generate(
            IEnumerable<Solid3d> solids,
            Vector3 projectionRayDirection,
            Action<double, string> onProgress = null)
        {
            var transform = ProjectionDirectionTransform.FromRayDirection(projectionRayDirection);
            // The lambda ignores its argument, so every solid in the sequence receives the same
            // directional matrix instance.
            var result = _inner.Generate(solids, _ => transform.WorldToProjectionSpace, onProgress);
            return new DirectedProjectionResult(result, projectionRayDirection, transform.ProjectionSpaceToWorld);
        }

        /// <inheritdoc cref="Generate(Solid3d, Matrix4, Vector3, Action{double, string})"/>
        public DirectedProjectionResult Generate(
            IEnumerable<Solid3d> solids,
            Func<Solid3d, Matrix4> matrixSelector,
            Vector3 projectionRayDirection,
            Action<double, string> onProgress = null)
        {
            var transform = ProjectionDirectionTransform.FromRayDirection(projectionRayDirection);
            // If matrixSelector is null, or returns null for an item, ComposeInputMatrix receives
            // null and that item uses the directional matrix alone. The selector runs whenever the
            // inner generator asks this lambda for an item's matrix, not up front.
            var result = _inner.Generate(
                solids,
                solid => ComposeInputMatrix(transform.WorldToProjectionSpace, matrixSelector?.Invoke(solid)),
                onProgress);
            return new DirectedProjectionResult(result, projectionRayDirection, transform.ProjectionSpaceToWorld);
        }

        /// <inheritdoc cref="Generate(Solid3d, Vector3, Action{double, string})"/>
        public DirectedProjectionResult Generate(
            GeometryData geometry,
            Vector3 projectionRayDirection,
            Action<double, string> onProgress = null)
        {
            var transform = ProjectionDirectionTransform.FromRayDirection(projectionRayDirection);
            // The GeometryData path mirrors the Solid3d overload above. Only the input type passed
            // to the inner generator differs.
            var result = _inner.Generate(geometry, transform.WorldToProjectionSpace, onProgress);
            return new DirectedProjectionResult(result, projectionRayDirection, transform.ProjectionSpaceToWorld);
        }

        /// <inheritdoc cref="Generate(Solid3d, Matrix4, Vector3, Action{double, string})"/>
        public DirectedProjectionResult Generate(
            GeometryData geometry,
            Matrix4 matrix,
            Vector3 projectionRayDirection,
            Action<double, string> onProgress = null)
        {
            var transform = ProjectionDirectionTransform.FromRayDirection(projectionRayDirection);
            var result = _inner.Generate(
                geometry,
                ComposeInputMatrix(transform.WorldToProjectionSpace, matrix),
                onProgress);
            return new DirectedProjectionResult(result, projectionRayDirection, transform.ProjectionSpaceToWorld);
        }

        /// <inheritdoc cref="Generate(Solid3d, Vector3, Action{double, string})"/>
        public DirectedProjectionResult Generate(
            IEnumerable<GeometryData> geometries,
            Vector3 projectionRayDirection,
            Action<double, string> onProgress = null)
        {
            var transform = ProjectionDirectionTransform.FromRayDirection(projectionRayDirection);
            // As with solids, one shared directional matrix is returned for every geometry in the
            // sequence.
            var result = _inner.Generate(geometries, _ => transform.WorldToProjectionSpace, onProgress);
            return new DirectedProjectionResult(result, projectionRayDirection, transform.ProjectionSpaceToWorld);
        }

        /// <inheritdoc cref="Generate(Solid3d, Matrix4, Vector3, Action{double, string})"/>
        public DirectedProjectionResult Generate(
            IEnumerable<GeometryData> geometries,
            Func<GeometryData, Matrix4> matrixSelector,
            Vector3 projectionRayDirection,
            Action<double, string> onProgress = null)
        {
            var transform = ProjectionDirectionTransform.FromRayDirection(projectionRayDirection);
            // A null selector or a null return uses the bare directional matrix for that geometry,
            // the same as in the solids overload.
            var result = _inner.Generate(
                geometries,
                geometry => ComposeInputMatrix(transform.WorldToProjectionSpace, matrixSelector?.Invoke(geometry)),
                onProgress);
            return new DirectedProjectionResult(result, projectionRayDirection, transform.ProjectionSpaceToWorld);
        }

        /// <inheritdoc cref="Generate(Solid3d, Vector3, Action{double, string})"/>
        public async Task<DirectedProjectionResult> GenerateAsync(
            Solid3d solid,
            Vector3 projectionRayDirection,
            Action<double, string> onProgress = null,
            CancellationToken cancellationToken = default)
        {
            var transform = ProjectionDirectionTransform.FromRayDirection(projectionRayDirection);
            // The cancellation token goes only to the inner generator; this wrapper does no work
            // that could be cancelled itself. ConfigureAwait(false) lets the continuation run
            // without the caller's synchronization context, because it only constructs the result
            // object.
            var result = await _inner.GenerateAsync(solid, transform.WorldToProjectionSpace, onProgress, cancellationToken)
                .ConfigureAwait(false);
            // If the inner task faults or is cancelled, the await rethrows, and no
            // DirectedProjectionResult is created.
            return new DirectedProjectionResult(result, projectionRayDirection, transform.ProjectionSpaceToWorld);
        }

        /// <inheritdoc cref="Generate(Solid3d, Matrix4, Vector3, Action{double, string})"/>
        public async Task<DirectedProjectionResult> GenerateAsync(
            Solid3d solid,
            Matrix4 matrix,
            Vector3 projectionRayDirection,
            Action<double, string> onProgress = null,
            CancellationToken cancellationToken = default)
        {
            var transform = ProjectionDirectionTransform.FromRayDirection(projectionRayDirection);
            // The matrix is composed before the task starts, so the caller matrix's value at call
            // time is the one combined into the product.
            var result = await _inner.GenerateAsync(
                solid,
                ComposeInputMatrix(transform.WorldToProjectionSpace, matrix),
                onProgress,
                cancellationToken).ConfigureAwait(false);
            return new DirectedProjectionResult(result, projectionRayDirection, transform.ProjectionSpaceToWorld);
        }

        /// <inheritdoc cref="Generate(Solid3d, Vector3, Action{double, string})"/>
        public async Task<DirectedProjectionResult> GenerateAsync(
            IEnumerable<Solid3d> solids,
            Vector3 projectionRayDirection,
            Action<double, string> onProgress = null,
            CancellationToken cancellationToken = default)
        {
            var transform = ProjectionDirectionTransform.FromRayDirection(projectionRayDirection);
            var result = await _inner.GenerateAsync(solids, _ => transform.WorldToProjectionSpace,
                onProgress, cancellationToken).ConfigureAwait(false);
            return new DirectedProjectionResult(result, projectionRayDirection, transform.ProjectionSpaceToWorld);
        }

        /// <inheritdoc cref="Generate(Solid3d, Matrix4, Vector3, Action{double, string})"/>
        public async Task<DirectedProjectionResult> GenerateAsync(
            IEnumerable<Solid3d> solids,
            Func<Solid3d, Matrix4> matrixSelector,
            Vector3 projectionRayDirection,
            Action<double, string> onProgress = null,
            CancellationToken cancellationToken = default)
        {
            var transform = ProjectionDirectionTransform.FromRayDirection(projectionRayDirection);
            // The selector lambda may be invoked after this method has returned to its caller. It
            // reads matrixSelector and transform captured from this call.
            var result = await _inner.GenerateAsync(
                solids,
                solid => ComposeInputMatrix(transform.WorldToProjectionSpace, matrixSelector?.Invoke(solid)),
                onProgress,
                cancellationToken).ConfigureAwait(false);
            return new DirectedProjectionResult(result, projectionRayDirection, transform.ProjectionSpaceToWorld);
        }

        /// <inheritdoc cref="Generate(Solid3d, Vector3, Action{double, string})"/>
        public async Task<DirectedProjectionResult> GenerateAsync(
            GeometryData geometry,
            Vector3 projectionRayDirection,
            Action<double, string> onProgress = null,
            CancellationToken cancellationToken = default)
        {
            var transform = ProjectionDirectionTransform.FromRayDirection(projectionRayDirection);
            // Same flow as the synchronous geometry overload, with the token and ConfigureAwait
            // added.
            var result = await _inner.GenerateAsync(geometry, transform.WorldToProjectionSpace, onProgress, cancellationToken)
                .ConfigureAwait(false);
            return new DirectedProjectionResult(result, projectionRayDirection, transform.ProjectionSpaceToWorld);
        }

        /// <inheritdoc cref="Generate(Solid3d, Matrix4, Vector3, Action{double, string})"/>
        public async Task<DirectedProjectionResult> GenerateAsync(
            GeometryData geometry,
            Matrix4 matrix,
            Vector3 projectionRayDirection,
            Action<double, string> onProgress = null,
            CancellationToken cancellationToken = default)
        {
            var transform = ProjectionDirectionTransform.FromRayDirection(projectionRayDirection);
            var result = await _inner.GenerateAsync(
                geometry,
                ComposeInputMatrix(transform.WorldToProjectionSpace, matrix),
                onProgress,
                cancellationToken).ConfigureAwait(false);
            return new DirectedProjectionResult(result, projectionRayDirection, transform.ProjectionSpaceToWorld);
        }

        /// <inheritdoc cref="Generate(Solid3d, Vector3, Action{double, string})"/>
        public async Task<DirectedProjectionResult> GenerateAsync(
            IEnumerable<GeometryData> geometries,
            Vector3 projectionRayDirection,
            Action<double, string> onProgress = null,
            CancellationToken cancellationToken = default)
        {
            var transform = ProjectionDirectionTransform.FromRayDirection(projectionRayDirection);
            var result = await _inner.GenerateAsync(geometries, _ => transform.WorldToProjectionSpace,
                onProgress, cancellationToken).ConfigureAwait(false);
            return new DirectedProjectionResult(result, projectionRayDirection, transform.ProjectionSpaceToWorld);
        }

        /// <inheritdoc cref="Generate(Solid3d, Matrix4, Vector3, Action{double, string})"/>
        public async Task<DirectedProjectionResult> GenerateAsync(
            IEnumerable<GeometryData> geometries,
            Func<GeometryData, Matrix4> matrixSelector,
            Vector3 projectionRayDirection,
            Action<double, string> onProgress = null,
            CancellationToken cancellationToken = default)
        {
            var transform = ProjectionDirectionTransform.FromRayDirection(projectionRayDirection);
            var result = await _inner.GenerateAsync(
                geometries,
                geometry => ComposeInputMatrix(transform.WorldToProjectionSpace, matrixSelector?.Invoke(geometry)),
                onProgress,
                cancellationToken).ConfigureAwait(false);
            return new DirectedProjectionResult(result, projectionRayDirection, transform.ProjectionSpaceToWorld);
        }

        /// <summary>
        /// Combines the two matrices as worldToProjectionSpace × sourceMatrix, so a point p becomes
        /// W·(S·p). For example, if S translates by (0, 0, 5) and W rotates the ray onto +Z, a
        /// local point is first shifted 5 units along world Z, then rotated. Swapping the arguments
        /// would rotate first and translate in projection space, which would give a different
        /// drawing.
        /// </summary>
        private static Matrix4 ComposeInputMatrix(Matrix4 worldToProjectionSpace, Matrix4 sourceMatrix)
        {
            // Null means the caller supplied no model matrix. The directional matrix instance
            // itself is returned without copying, so batch calls hand the same object to every
            // item.
            if (sourceMatrix == null)
                return worldToProjectionSpace;

            // Following the three.js convention, MultiplyMatrices writes the product into the new
            // Matrix4 it is called on, so neither argument is written to.
            return new Matrix4().MultiplyMatrices(worldToProjectionSpace, sourceMatrix);
        }
    }

    /// <summary>
    /// 包含生成线稿与投影方向元数据的结果对象。
    /// </summary>
    public sealed class DirectedProjectionResult
    {
        /// <summary>
        /// 方向变换空间中的原始生成结果。轮廓线端点位于该空间，不是世界坐标端点。
        /// </summary>
        public ProjectionResult RawProjectionResult { get; }

        /// <summary>原始请求中的投影方向（副本）；方向缩放不会被规范化。</summary>
        public Vector3 ProjectionRayDirection { get; }

        /// <summary>方向变换空间到世界空间的变换。</summary>
        public Matrix4 ProjectionSpaceToWorld { get; }

        /// <summary>
        /// Rejects null for all three arguments. The raw result is kept as the passed reference.
        /// The direction and matrix are stored through Clone(), so the stored instances are not the
        /// objects the caller handed in.
        /// </summary>
        public DirectedProjectionResult(
            ProjectionResult rawProjectionResult,
            Vector3 projectionRayDirection,
            Matrix4 projectionSpaceToWorld)
        {
            RawProjectionResult = rawProjectionResult ?? throw new ArgumentNullException(nameof(rawProjectionResult));
            // The direction keeps the length the caller gave; nothing here normalizes it. A ray of
            // (0, 0, 10) is stored as (0, 0, 10), not (0, 0, 1).
            ProjectionRayDirection = projectionRayDirection?.Clone()
                ?? throw new ArgumentNullException(nameof(projectionRayDirection));
            ProjectionSpaceToWorld = projectionSpaceToWorld?.Clone()
                ?? throw new ArgumentNullException(nameof(projectionSpaceToWorld));
        }

        /// <summary>
        /// 生成世界坐标下的可见线 BufferGeometry。
        /// </summary>
        /// <remarks>
        /// 几何体由 VisibleEdges 的 <c>GetLineGeometry</c> 生成，再变换回世界空间。
        /// </remarks>
        /// <param name="meshes">网格列表。</param>
        /// <returns>变换到世界空间的线几何体。</returns>
        public BufferGeometry GetVisibleLineGeometry(IEnumerable<Object3D> meshes = null)
        {
            // The meshes argument is forwarded unchanged, including its default of null, to the
            // visible edge set's GetLineGeometry.
            return GetLineGeometry(RawProjectionResult.VisibleEdges, meshes);
        }

        /// <summary>
        /// 生成世界坐标下的隐藏线 BufferGeometry。
        /// </summary>
        /// <remarks>
        /// 几何体由 HiddenEdges 的 <c>GetLineGeometry</c> 生成，再变换回世界空间。
        /// </remarks>
        /// <param name="meshes">网格列表。</param>
        /// <returns>变换到世界空间的线几何体。</returns>
        public BufferGeometry GetHiddenLineGeometry(IEnumerable<Object3D> meshes = null)
        {
            // Same path as the visible lines, but taken from HiddenEdges.
            return GetLineGeometry(RawProjectionResult.HiddenEdges, meshes);
        }

        /// <summary>
        /// Edge endpoints in the raw result lie in projection space. The geometry is therefore
        /// built first and then mapped back with ProjectionSpaceToWorld. Skipping the applyMatrix4
        /// step would return lines rotated into the projection frame rather than world coordinates.
        /// </summary>
        private BufferGeometry GetLineGeometry(EdgeSet edgeSet, IEnumerable<Object3D> meshes)
        {
            var geometry = edgeSet.GetLineGeometry(meshes);
            // applyMatrix4 changes the geometry object in place, and that same object is what this
            // method returns.
            geometry.applyMatrix4(ProjectionSpaceToWorld);
            return geometry;
        }
    }
}
