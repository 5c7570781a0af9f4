using System;
using System.Linq;

using AlbeDor.MathLib;

using ThreeJs4Net;

namespace AlbeDor.Drawing
{
    /// <summary>
    /// A selectable handle drawn on an element. It holds its position, look, hover and selection
    /// state, and the drag actions it offers.
    /// </summary>
    public class ControlGrip : IDisposable
    {
        public LightGrip LightGrip;

        /// <summary>
        /// Half the side length of the hit square, in screen units. It is scaled to world units in
        /// IntersectWithBox.
        /// </summary>
        public const float GripSize = 5f;

        /// <summary>
        /// 名称
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 句柄顺序号
        /// </summary>
        public int Index { get; set; }
        /// <summary>
        /// 填充编号用于区分多个填充作为一个夹点
        /// </summary>
        public int IndexHatch { get; set; }
        /// <summary>
        /// 夹点外形
        /// </summary>
        public GripShape Shape { get; set; }

        /// <summary>
        /// 位于的元素,即元素的基点
        /// </summary>
        public AlbeDor.Core.LcElement Element { get; set; }
        /// <summary>
        /// 颜色
        /// </summary>
        public Color Color { get; set; }
        /// <summary>
        /// 角度
        /// </summary>
        public double Angle { get; set; }
        /// <summary>
        /// 位置
        /// </summary>
        public Vector2 Position { get; set; }
        /// <summary>
        /// 选择状态
        /// </summary>
        public bool IsSelected { get; set; }
        /// <summary>
        /// 经过状态
        /// </summary>
        public bool IsHovered { get; set; }

        /// <summary>
        /// 是否画边框
        /// </summary>
        public bool IsStroke { get; set; }

        /// <summary>
        /// 数据
        /// </summary>
        public object Data { get; set; }

        /// <summary>
        /// 夹点对应自定义菜单文本
        /// </summary>
        public ListEx<string> HandleMenus => Handles?.Select(a => a.Name)?.ToListEx() ?? new ListEx<string>();

        /// <summary>
        /// 手柄索引
        /// </summary>
        public int HandleIdx { get; set; }

        /// <summary>
        /// 手柄列表
        /// </summary>
        public ListEx<DragGripActionHandle> Handles { get; set; }

        /// <summary>
        /// 当前手柄
        /// </summary>
        public DragGripActionHandle CurrHandle =>
            Handles == null || HandleIdx < 0 || HandleIdx >= Handles.Count ?
            DragGripActionHandle.DefaultHandle : Handles[HandleIdx];

        /// <summary>
        /// Tests a square of side 2*GripSize centred on Position. For example, with a scale of 0.1
        /// the square is 1 world unit wide.
        /// </summary>
        public bool IntersectWithBox(Box2 box, double scrToWcsScale)
        {
            double size = GripSize * scrToWcsScale;
            return new Box2(new Vector2(Position.X - size, Position.Y - size),
                size * 2, size * 2).IntersectsBox(box);
        }

        public void Dispose()
        {
            LightGrip?.Release();
            LightGrip = null;
            Handles = null;
        }
    }
}
