/*
 * Contracts for doors and windows: dimension data, splitter, style, corner-window style, frame and
 * leaf interfaces. IWindowDoorDim extends IWindDoorDim with wall data, and IStyleEdit extends
 * IWindowDoorStyle. The splitter, frame and leaf contracts each inherit IStyle. Frame point and
 * outline methods take a list of frames, so one frame's result can depend on the others.
 */
using AlbeDor.MathLib;
using AlbeDor.Core.Elements;
using System.Collections.Generic;

namespace AlbeDor.Core
{
    

    /// <summary>
    /// 门窗定义格式
    /// </summary>
    public interface IWindDoorDim
    {
        /// <summary>
        /// 门窗宽度
        /// </summary>
        double InstanceWidth { get; }

        /// <summary>
        /// 门窗高度
        /// </summary>
        double InstanceHeight { get; }

        /// <summary>
        /// 文字编码
        /// </summary>
        string Code { get; }

        /// <summary>
        /// 门窗类型
        /// </summary>
        string InstanceType { get; }

        /// <summary>
        /// Id of the door or window instance, stored as a long.
        /// </summary>
        long InstanceId { get; }
    }

    /// <summary>
    /// 门窗覆盖墙体内或外长度格式
    /// </summary>
    public interface IWindowDoorDim: IWindDoorDim
    {
        /// <summary>
        /// 墙体厚度
        /// </summary>
        double InstanceThick { get; }

        /// <summary>
        /// Direction of the wall base line, given as a 2D vector.
        /// </summary>
        Vector2 BaseLineDir { get; }
        double WallThick { get; }
        /// <summary>
        /// InstanceIsNear and InstanceIsLeft are plain booleans, which together give four side
        /// combinations.
        /// </summary>
        bool InstanceIsNear { get; }
        bool InstanceIsLeft { get; }
    }

    /// <summary>
    /// Splitter contract: an outline loop, a line list, a base curve, a bounding box, width, offset
    /// and thickness. It can copy from another element and translate in place.
    /// </summary>
    public interface IWindowDoorSplitter : IStyle
    {
        double WallOffset { get; set; }
        double Thickness { get; set; }//画粗 
        Polyline2d OutLoop { get; set; }
        List<Line2d> GetLines();
        Curve2d BaseCurve { get; set; }
        Box2 BoundingBox { get; }
        void Copy(LcElement src);
        double Width { get; set; }
        void Translate(double dx, double dy);
    }
    /// <summary>
    /// Adds angle, radius and arc length to the splitter, the same trio found on frames and leaves.
    /// </summary>
    public interface IWindowDoorNormalSplitter : IWindowDoorSplitter, IStyle
    {
   
        /// <summary>
        /// 角度
        /// </summary>
        double Angle { get; set; }

        /// <summary>
        /// 半径
        /// </summary>
        double Radius { get; set; }

        /// <summary>
        /// 弧线长度
        /// </summary>
        double ArcWidth { get; set; }
    }
    /// <summary>
    /// Editable style that is also an IWindowDoorStyle. Implementers supply the style document,
    /// definition and shapes as well as the base line, parameters, parent and extension length
    /// declared here.
    /// </summary>
    public interface IStyleEdit : IWindowDoorStyle
    {
        /// <summary>
        /// 插入的基线宽度(如果是自定义插入轮廓线构件，此处为原始定义占位宽度，无实际用处)
        /// </summary>
        double Width { get; set; }
        /// <summary>
        /// 插入的基线起点
        /// </summary>
        Vector2 StartPoint { get; }
        /// <summary>
        /// 插入的基线终点
        /// </summary>
        Vector2 EndPoint { get; }
        /// <summary>
        /// 参数
        /// </summary>
        LcParameterSet StyleProperties { get; }
        /// <summary>
        /// 直接宿主，为空则为插件原始构件，外部或外层组合插入，存在此宿主节点
        /// </summary>
        DirectComponent ParentDirect { get; set; }
        /// <summary>
        /// 插入插件时的延伸长度
        /// </summary>
        double ExtendDistance { get; set; }
    }
    /// <summary>
    /// 门窗内样式接口
    /// </summary>
    public interface IWindowDoorStyle
    {
        /// <summary>
        /// 样式源文档
        /// </summary>
        LcDocument StyleDoc { get; }
        /// <summary>
        /// 样式构件定义
        /// </summary>
        LcComponentDefinition StyleDefinition { get; }
        /// <summary>
        /// 样式的实体/元素
        /// </summary>
        /// <param name="type">类型，"平面图","立面图"</param>
        /// <param name="TransMatInverse">逆矩阵转换，立面图的时候需要</param>
        List<LcElement> GetStyleShapes(string type = "平面图", Matrix4 TransMatInverse = null);
        /// <summary>
        /// Dimension text is held both as a string and as an LcText code object, and each is
        /// settable.
        /// </summary>
        string DimText { get; set; }
        LcText DimCode { get; set; }
        /// <summary>
        /// StyleId is read-only, while Style is a settable long.
        /// </summary>
        long StyleId { get; }
        double StyleBottom { get; }

        long Style { get; set; }
        double Height { get; set; }
    }

    /// <summary>
    /// 转角窗样式接口
    /// </summary>
    public interface ICornerBanWindowStyle : IWindowDoorStyle
    {
        /// <summary>
        /// Corner window style built from several base lines, shapes and widths, with a total
        /// offset.
        /// </summary>
        List<Line2d> BaseLines { get; }
        List<Line2d> Shapes { get; }
        List<double> Widths { get; }
        /// <summary>
        /// The new modifier hides the get/set Height of IWindowDoorStyle. Implementers provide
        /// both, and which one a caller reaches depends on the static type of its reference.
        /// </summary>
        new double Height { get; }
        Vector2 TotalOffset { get; }
    }


   

    /// <summary>
    /// Frame contract with inner and base lines, width, wall offset, outline curves and arc data.
    /// </summary>
    public interface IWindowDoorFrame : IStyle
    {
        Curve2d InnerLine { get;}
        Curve2d BaseLine { get; set; }
        double Width { get; set; }
        /// <summary>
        /// Outer points come back as a List and inner points as a ListEx, and both queries receive
        /// a list of frames.
        /// </summary>
        List<Vector2> GetOutPoints(List<IWindowDoorFrame> frames);
        ListEx<Vector2> GetInnerPoints(List<IWindowDoorFrame> frames);
        void ResetDoorFrameOutLine(List<IWindowDoorFrame> frames);
        double WallOffset { get; set; }
        //外轮廓
        List<Curve2d> Outline { get; set; }
        /// <summary>
        /// 角度
        /// </summary>
        double Angle { get; set; }
        /// <summary>
        /// 半径
        /// </summary>
        double Radius { get; set; }
        /// <summary>
        /// 弧线长度
        /// </summary>
        double ArcWidth { get; set; }
    }

    /// <summary>
    /// Leaf contract: a read-only component definition and bounding box, outline curves, copy and
    /// translate, offsets, thickness, border sizes, arc data and rotation.
    /// </summary>
    public interface IWindowDoorLeaf : IStyle
    {
        //二维构件
        LcComponentDefinition Definition { get; }
        //外轮廓线
        Box2 BoundingBox { get; }
        /// <summary>
        /// Outline is a settable list of 2D curves, separate from the read-only BoundingBox.
        /// </summary>
        List<Curve2d> Outline { get; set; }
        void Copy(LcElement src);
        void Translate(double dx, double dy);
        double WallOffset { get; set; }
        //厚度（门窗开启方向的厚度）
        double Thickness { get; set; }
        /// <summary>
        /// 边框深度（宽度）
        /// </summary>
        double BorderWidth { get; set; }
        /// <summary>
        /// 角度
        /// </summary>
        double Angle { get;set; }
        /// <summary>
        /// 半径
        /// </summary>
        double Radius { get; set; }
        /// <summary>
        /// 弧线长度
        /// </summary>
        double ArcWidth { get; set; }

        double Rotation { get; set; }
        double TranslateX { get; set; }

        /// <summary>
        ///【移动】×：在宽度方向移动的距离（可正负）
        /// </summary>
        double OffsetX { get; set; }
        /// <summary>
        ///【移动】Y：在墙宽度的法线方向上的偏移（可正负），双扇件设置和移动都需要设置开启为反向，可同时设置反向和移动， RenderModelObject中的translateZ属性
        /// </summary>
        double OffsetY { get; set; }
        /// <summary>
        /// 边框深度
        /// </summary>
        double BorderThickness { get; set; }
    }
}
