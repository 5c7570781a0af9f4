/*
 * Routes 2D align requests for components to a handler chosen by the owner element's type.
 * DirectComponent and LcComponentInstance owners each get their own handler, and both handlers
 * share one HostedComponentAlignPolicy created in the constructor. Any other owner type fails with
 * a not-implemented diagnostic. The instance handler accepts only move and rotate-then-move inside
 * an edit context and leaves the final decision to the host policy. It writes back by composing
 * the operation matrix onto the instance matrix and also moving the instance geometry.
 */
using AlbeDor.Core;
using AlbeDor.Core.Align;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using System.Linq;

namespace AlbeDor.Drawing.Actions.Align2d
{
    /// <summary>
    /// 构件二维对齐反应策略。
    /// 按目标构件类型分派到直接构件或构件实例的处理器；未接入的构件类型返回诊断。
    /// </summary>
    internal sealed class ComponentAlignReaction2d : IElementAlignReaction
    {
        private readonly IElementAlignReaction directComponentReaction;
        private readonly IElementAlignReaction componentInstanceReaction;

        public ComponentAlignReaction2d()
        {
            // A single policy object is shared by both handlers.
            HostedComponentAlignPolicy hostPolicy = new HostedComponentAlignPolicy();
            directComponentReaction = new DirectComponentAlignReaction(hostPolicy);
            componentInstanceReaction = new ComponentInstanceAlignReaction(hostPolicy);
        }

        public bool CanExecute(AlignOperation2d operation, AlignPickRef2d target, out AlignDiagnostic diagnostic)
        {
            // When no handler is found, the diagnostic from ResolveReaction is kept and the
            // handler check is skipped. Otherwise the handler's own check overwrites the
            // diagnostic.
            var reaction = ResolveReaction(target, out diagnostic);
            return reaction != null && reaction.CanExecute(operation, target, out diagnostic);
        }

        public AlignExecutionResult2d Execute(AlignOperation2d operation, AlignPickRef2d target)
        {
            AlignDiagnostic diagnostic;
            // The handler is resolved again here instead of relying on an earlier CanExecute. The
            // chosen handler's Execute does its own validation.
            var reaction = ResolveReaction(target, out diagnostic);
            if (reaction == null)
                return AlignExecutionResult2d.Fail(diagnostic);

            return reaction.Execute(operation, target);
        }

        private IElementAlignReaction ResolveReaction(AlignPickRef2d target, out AlignDiagnostic diagnostic)
        {
            diagnostic = null;
            // A null target yields null through the null-conditional access, so it fails both type
            // tests and gets the not-implemented diagnostic.
            if (target?.OwnerElement is DirectComponent)
                return directComponentReaction;

            if (target?.OwnerElement is LcComponentInstance)
                return componentInstanceReaction;

            diagnostic = AlignDiagnostic.Error(AlignDiagnosticCode.ComponentAlignNotImplemented,
                "当前构件类型尚未接入二维对齐反应策略。");
            return null;
        }
    }

    /// <summary>
    /// 构件实例二维对齐处理器。
    /// 仅在构件编辑语义下按整体移动或旋转后移动写回实例，不支持端点拉伸。
    /// </summary>
    internal sealed class ComponentInstanceAlignReaction : IElementAlignReaction
    {
        private readonly HostedComponentAlignPolicy hostPolicy;

        public ComponentInstanceAlignReaction(HostedComponentAlignPolicy hostPolicy)
        {
            this.hostPolicy = hostPolicy;
        }

        /// <summary>
        /// The order of checks is: operation errors, owner type, edit-context role, stretch mode,
        /// then the host policy. Unlike the ordinary CAD reaction, this handler requires the
        /// RequiresEditContext role.
        /// </summary>
        public bool CanExecute(AlignOperation2d operation, AlignPickRef2d target, out AlignDiagnostic diagnostic)
        {
            diagnostic = null;
            if (operation == null || operation.Diagnostics.Any(d => d.Severity == AlignDiagnosticSeverity.Error))
            {
                diagnostic = operation?.Diagnostics.FirstOrDefault(d => d.Severity == AlignDiagnosticSeverity.Error)
                             ?? AlignDiagnostic.Error(AlignDiagnosticCode.InvalidOperation, "构件实例对齐操作无效。");
                return false;
            }

            LcComponentInstance instance = target?.OwnerElement as LcComponentInstance;
            if (instance == null)
            {
                diagnostic = AlignDiagnostic.Error(AlignDiagnosticCode.UnsupportedTarget,
                    "当前目标不是 LcComponentInstance，不能按实例变换写回。");
                return false;
            }

            if (target.EditableRole != AlignEditableRole.RequiresEditContext)
            {
                diagnostic = AlignDiagnostic.Error(AlignDiagnosticCode.TargetNotEditable,
                    "当前构件实例目标不处于构件编辑语义中。");
                return false;
            }

            if (operation.Mode == AlignOperationMode2d.StretchEndpoint)
            {
                diagnostic = AlignDiagnostic.Error(AlignDiagnosticCode.RequiresStretchEndpoint,
                    "构件实例二维形状端点不能直接拉伸；需要明确参数映射后才能支持。");
                return false;
            }

            // Once the local checks pass, hostPolicy decides the result and sets the diagnostic.
            return hostPolicy.CanExecute(instance, operation, out diagnostic);
        }

        public AlignExecutionResult2d Execute(AlignOperation2d operation, AlignPickRef2d target)
        {
            AlignDiagnostic diagnostic;
            if (!CanExecute(operation, target, out diagnostic))
                return AlignExecutionResult2d.Fail(diagnostic);

            // CanExecute has already confirmed that the owner is an LcComponentInstance.
            LcComponentInstance instance = (LcComponentInstance)target.OwnerElement;

            switch (operation.Mode)
            {
                case AlignOperationMode2d.MoveWhole:
                    ApplyMoveWhole(operation, instance);
                    instance.DirtyType = DirtyType.Change;
                    return AlignExecutionResult2d.Success();

                case AlignOperationMode2d.RotateThenMove:
                    if (operation.Transform == null)
                    {
                        return AlignExecutionResult2d.Fail(
                            AlignDiagnostic.Error(AlignDiagnosticCode.MissingGeometry, "构件实例对齐缺少写回矩阵。"));
                    }
                    ApplyRotateThenMove(operation, instance);
                    instance.DirtyType = DirtyType.Change;
                    return AlignExecutionResult2d.Success();

                default:
                    return AlignExecutionResult2d.Fail(
                        AlignDiagnostic.Error(AlignDiagnosticCode.InvalidOperation, "未知的构件实例对齐操作模式。"));
            }
        }

        private static void ApplyMoveWhole(AlignOperation2d operation, LcComponentInstance componentInstance)
        {
            if (componentInstance.Matrix3 != null)
            {
                // The operation matrix is multiplied on the left, so it acts after the existing
                // instance matrix. When Transform is null, a translation matrix built from
                // Translation is used instead. The geometry is then translated by the same amount,
                // so both the stored matrix and the position move.
                componentInstance.Matrix3 = (operation.Transform ?? Matrix3.GetTranslate(operation.Translation)) * componentInstance.Matrix3;
                componentInstance.Translate(operation.Translation.X, operation.Translation.Y);
                return;
            }

            componentInstance.Translate(operation.Translation.X, operation.Translation.Y);
        }

        private static void ApplyRotateThenMove(AlignOperation2d operation, LcComponentInstance componentInstance)
        {
            if (componentInstance.Matrix3 != null)
            {
                // Execute has already rejected a null Transform for this mode. The pivot falls
                // back from Pivot to the picked point and then to the instance position.
                componentInstance.Matrix3 = operation.Transform * componentInstance.Matrix3;
                Vector2 matrixPivot = operation.Pivot ?? operation.Target?.PickedPoint ?? componentInstance.Position.ToVector2();
                componentInstance.Rotate(matrixPivot, operation.RotationAngle);
                componentInstance.Translate(operation.Translation.X, operation.Translation.Y);
                return;
            }

            // Without an instance matrix, only the geometry is rotated about the pivot and then
            // translated.
            Vector2 pivot = operation.Pivot ?? operation.Target?.PickedPoint ?? componentInstance.Position.ToVector2();
            componentInstance.Rotate(pivot, operation.RotationAngle);
            componentInstance.Translate(operation.Translation.X, operation.Translation.Y);
        }
    }
}
