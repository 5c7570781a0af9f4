/*
 * Runs a tree of projection jobs and gathers their output into one ProjectionResult. Run passes
 * each projection context of an application through one shared ProjectionBranch, one after
 * another, and then runs the sub-applications through ParallelInvoke. The root variant then hands
 * the result to its post-processes in registration order. Sub-applications reuse their parent's
 * view context and carry their own range frame.
 */
using AlbeDor.MathLib;
using System.Collections.Generic;
using System.Linq;
using ThreeJs4Net;
using AlbeDor.Core;
using System;

namespace AlbeDor.Runtime
{
    /// <summary>
    ///  投影应用是投影上下文管理者
    /// </summary>
    public abstract class ProjectionApplication
    {
        /// <summary>
        /// 名字
        /// </summary>
        public string Name { get; set; } = string.Empty; 

        /// <summary>
        /// 视图构建上下文
        /// </summary>
        public ViewBuildContext ViewCtx { get; set; }
        /// <summary>
        /// 投影上下文集
        /// </summary>
        public List<ProjectionContext> ProjectionCtxs { get; set; }
        /// <summary>
        /// 子投影应用
        /// </summary>
        public List<SubProjectionApplication> SubPrjApps { get; set; }
        /// <summary>
        /// 投影结果
        /// </summary>
        public ProjectionResult ProjectionResult { get; protected set; }
        /// <summary>
        /// 范围外框
        /// </summary>
        public ShapeObject RangeFrame { get; protected set; }
        /// <summary>
        /// 是否异常
        /// </summary>
        public bool IsError { get; set; }
        /// <summary>
        /// Starts with empty context and sub-app lists and a result bound to the same view context.
        /// </summary>
        public ProjectionApplication(ViewBuildContext viewCtx)
        {
            ProjectionCtxs = new List<ProjectionContext>();
            SubPrjApps = new List<SubProjectionApplication>();
            ProjectionResult = new ProjectionResult() { ViewCtx = viewCtx };
            ViewCtx = viewCtx;
        }
        /// <summary>
        /// RangeFrame is mirrored into ProjectionResult; SetRangeFrame on the root keeps the same
        /// pairing.
        /// </summary>
        public ProjectionApplication(ViewBuildContext viewCtx, ShapeObject rangeFrame) : this(viewCtx)
        {
            RangeFrame = rangeFrame;
            ProjectionResult.RangeFrame = rangeFrame;
        }

        /// <summary>
        /// 运行廓边投影应用。
        /// </summary>
        /// <returns></returns>
        public virtual ProjectionApplication Run()
        {
            // Any exception from a context or a sub-app sets IsError and is rethrown wrapped, with
            // Name prefixed to the message; contexts after the failing one do not run.
            try
            {

                // The result references the live context list, so contexts added later also appear
                // in it.
                ProjectionResult.ProjectionContexts = ProjectionCtxs;
                ProjectionBranch prjBranch = new ProjectionBranch();
                ProjectionCtxs.ForEach(c => { prjBranch.Projective(c); });
                SubPrjApps.ParallelInvoke((i, app) => { app.Run(); }, true);
            }
            catch (Exception ex)
            {
                IsError = true;
                throw new Exception(this.Name + "投影失败", ex);
            }
            return this;
        }

        public virtual int GetStepCount()
        {
            // Three steps per context, one for each processor in ProjectionBranch, plus each
            // sub-app's count. Example: a root with 2 contexts, one sub-app with 1 context and 1
            // post-process gives 6 + 3 + 1 = 10.
            var count = ProjectionCtxs.Count * 3;
            SubPrjApps.ForEach(app => { count += app.GetStepCount(); });
            return count;
        }
    }


    public class RootProjectionApplication : ProjectionApplication
    {
        public List<KeyValuePair<string, PostProcessDelegate>> PostProcessComponents { get; set; }

        public RootProjectionApplication(ViewBuildContext viewCtx) : base(viewCtx)
        {
            PostProcessComponents = new List<KeyValuePair<string, PostProcessDelegate>>();
        }

        public void SetRangeFrame(ShapeObject rangeFrame)
        {
            RangeFrame = rangeFrame;
            ProjectionResult.RangeFrame = rangeFrame;
        }

        /// <summary>
        /// Names must be unique; a repeated name throws ArgumentException and leaves the list
        /// unchanged.
        /// </summary>
        public void UsePostProcess(string processName, PostProcessDelegate postProcess)
        {
            if (PostProcessComponents.Any(kv => kv.Key == processName))
            {
                throw new ArgumentException(processName + "后处理已加入，请勿重复", nameof(processName));
            }
            PostProcessComponents.Add(new KeyValuePair<string, PostProcessDelegate>(processName, postProcess));
        }

        public override ProjectionApplication Run()
        {
            // If projection throws, no post-process runs; sub-applications run none at all, since
            // only the root holds post-processes.
            base.Run();
            foreach (var pp in PostProcessComponents)
            {
                pp.Value(ProjectionResult);
            }
            return this;
        }

        public override int GetStepCount()
        {
            return base.GetStepCount() + PostProcessComponents.Count;
        }
    }


    /// <summary>
    /// 子投影应用
    /// </summary>
    public class SubProjectionApplication : ProjectionApplication
    {
        /// <summary>
        /// Kept as a link back to the parent; the base constructor already took the parent's
        /// ViewCtx.
        /// </summary>
        public readonly ProjectionApplication Parent;

        public SubProjectionApplication(ProjectionApplication parent, ShapeObject rangeFrame) : base(parent.ViewCtx, rangeFrame)
        {
            Parent = parent;
        }
    }


}
