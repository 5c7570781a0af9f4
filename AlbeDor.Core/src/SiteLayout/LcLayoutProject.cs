/*
 * Collects one layout project's data: a name, a single red line, name-keyed phases, project-wide
 * and per-phase drawing frames, and Id-keyed layout areas.
 */
using System.Collections.Generic;
using AlbeDor.MathLib;
using AlbeDor.Core.Elements;

namespace AlbeDor.Core.SiteLayout
{
    /// <summary>
    /// Collections start empty and have private setters, so callers fill them in place.
    /// PhaseDrawingFrames keys on PhaseInfo instances, which compare by reference.
    /// </summary>
    public sealed class LcLayoutProject
    {
        public string Name { get; set; }

        /// <summary>
        /// 项目红线: 多段线，只有一个
        /// </summary>
        public LcLayoutRedLine RedLine { get; set; }

        /// <summary>
        /// 分期
        /// </summary>
        public PhaseCollection Phases { get; private set; } = new PhaseCollection();

        /// <summary>
        /// 项目图框
        /// </summary>
        public ListEx<LcDrawing> DrawingFrames { get; private set; } = new ListEx<LcDrawing>();

        /// <summary>
        /// 各分期图框：key为分期，value为图框
        /// </summary>
        public Dictionary<PhaseInfo, ListEx<LcDrawing>> PhaseDrawingFrames = new Dictionary<PhaseInfo, ListEx<LcDrawing>>();

        /// <summary>
        /// 场地内: 124-3宗地、124-2道路、124-1绿化等形成的面域
        /// </summary>
        public LcLayoutAreaCollection LayoutAreas { get; private set; } = new LcLayoutAreaCollection();
    }
}
