/*
 * Holds the settings for one text label as a plain mutable data object. Each property reads and
 * writes only its own backing field, with no validation, no change notification and no link
 * between fields. The initial field values are the defaults a new instance starts with.
 */
using Autodesk.AutoCAD.DatabaseServices;
using System;

namespace SoldaTor.CAD.AecEntity
{
    public class PanelTextLabelData
    {
        private TextLabelType _type = TextLabelType.Custom;
        private string _text = string.Empty;
        private PredefinedTextPosition _positionType = PredefinedTextPosition.Center;
        /// <summary>
        /// A new label starts with height 100 and width factor 0.7; neither setter rejects zero,
        /// negative or NaN values.
        /// </summary>
        private double _height = 100.0;
        private double _widthFactor = 0.7;
        /// <summary>
        /// Style and layer both start as ObjectId.Null, so a new label refers to no style or layer
        /// until they are set.
        /// </summary>
        private ObjectId _styleId = ObjectId.Null;
        private bool _visible = true;
        private ObjectId _layerId = ObjectId.Null;
        /// <summary>
        /// ColorIndex and ColorPacked are stored separately, and setting one leaves the other
        /// unchanged, so nothing here decides which of the two wins.
        /// </summary>
        private int _colorIndex = 0;
        private uint _colorPacked = 0;
        private TextDirectionMode _directionMode = TextDirectionMode.AutoAlongLength;
        /// <summary>
        /// The fixed angle is kept in radians next to DirectionMode and is stored whatever the mode
        /// is.
        /// </summary>
        private double _fixedAngleRadians = 0.0;

        /// <summary>
        /// 标注类型
        /// </summary>
        public TextLabelType Type
        {
            get { return _type; }
            set { _type = value; }
        }


        /// <summary>
        /// 文本内容
        /// </summary>
        public string Text
        {
            get { return _text; }
            // null is accepted here, even though the field starts as string.Empty, so readers
            // cannot rely on Text being non-null.
            set { _text = value; }
        }


        /// <summary>
        /// 预定义位置类型
        /// </summary>
        public PredefinedTextPosition PositionType
        {
            get { return _positionType; }
            set { _positionType = value; }
        }

        /// <summary>
        /// 文字高度
        /// </summary>
        public double Height
        {
            get { return _height; }
            set { _height = value; }
        }

        /// <summary>
        /// 宽度因子
        /// </summary>
        public double WidthFactor
        {
            get { return _widthFactor; }
            set { _widthFactor = value; }
        }

        /// <summary>
        /// 文字样式 ID
        /// </summary>
        public ObjectId StyleId
        {
            get { return _styleId; }
            set { _styleId = value; }
        }

        /// <summary>
        /// 是否显示
        /// </summary>
        public bool Visible
        {
            get { return _visible; }
            set { _visible = value; }
        }

        /// <summary>
        /// 图层 ID
        /// </summary>
        public ObjectId LayerId
        {
            get { return _layerId; }
            set { _layerId = value; }
        }

        /// <summary>
        /// 颜色索引
        /// </summary>
        public int ColorIndex
        {
            get { return _colorIndex; }
            set { _colorIndex = value; }
        }

        /// <summary>
        /// 长包格式颜色
        /// </summary>
        public uint ColorPacked
        {
            get { return _colorPacked; }
            set { _colorPacked = value; }
        }

        /// <summary>
        /// 方向模式
        /// </summary>
        public TextDirectionMode DirectionMode
        {
            get { return _directionMode; }
            set { _directionMode = value; }
        }

        /// <summary>
        /// 固定角度（弧度制）
        /// </summary>
        public double FixedAngleRadians
        {
            get { return _fixedAngleRadians; }
            set { _fixedAngleRadians = value; }
        }
    }

}
