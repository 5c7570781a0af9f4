/*
 * Data holders for snapping. A SnapPointResult describes one candidate point: its type, its source
 * element and its reference curves. A SnapResult collects the chosen point for a mouse position.
 * SetSnap takes a candidate's point and type and appends its curves. AddSnap only appends curves,
 * so several candidates can contribute guide curves while one supplies the point.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using ThreeJs4Net;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using AlbeDor.Compatibility;

/// <summary>
/// 捕获
/// </summary>
namespace AlbeDor.Drawing
{
    public class SnapRefCurve
    {//舍弃LcElement，采用curve，提取时会附带一些不必要的变换和属性
        public SnapPointType Type { get; set; }
        public Curve2d Curve { get; set; }
        public SnapRefCurve(SnapPointType type, Curve2d curve)
        {
            Type = type;//捕获点类型
            Curve = curve;//参考线
        }
    }
    
    
    public class SnapPointResult
    {
        public LcElement Element { get; set; }
        public Vector2 Point { get; set; }
        public SnapPointType Type { get; set; }
        public List<SnapRefCurve> Curves { get; } = new List<SnapRefCurve>();
        public string Name { get; set; }
        public bool IsTemp { get; set; } = true;
        public SnapPointResult() { }
    }
    /// <summary>
    /// 捕获图素的结果
    /// </summary>
    public class SnapResult
    {
        public Vector2 MousePoint { get; set; }
        public Vector2 SnapPoint { get; set; }
        public SnapPointType Type { get; set; }
        /// <summary>
        /// 含有捕获点，而非空
        /// </summary>
        public bool HasSnaped { get; set; }
        /// <summary>
        /// Curves accumulate across calls, since neither method clears the list. HasSnaped is not
        /// set here.
        /// </summary>
        internal void SetSnap(SnapPointResult result)
        {
            SnapPoint = result.Point;
            Type = result.Type;
            Curves.AddRange(result.Curves);
        }

        internal void AddSnap(SnapPointResult result)
        {
            Curves.AddRange(result.Curves);
        }

        public List<SnapRefCurve> Curves { get; } = new List<SnapRefCurve>();
        public SnapResult()
        {

        }
    }
}
