using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace AlbeDor.Core
{
    /// <summary>The document's scene settings: the point the base point command makes relative.</summary>
    public class LcScene : LcObject
    {
        public Vector2 RelativePoint { get; set; }
    }

    /// <summary>图纸信息 (document information saved under "Info").</summary>
    public class LcDocumentInfo : LcObject
    {
    }

    /// <summary>项目信息 (project information saved under "ProjectInfo").</summary>
    public class LcProjectInfo : LcObject
    {
    }

    /// <summary>
    /// 用户坐标系: an origin and two axes in the drawing plane. Matrix maps UCS coordinates to
    /// world coordinates, InverseMatrix world to UCS.
    /// </summary>
    public class LcUCS : LcObject
    {
        public string Name { get; set; }
        public Vector2 Origin { get; set; } = new Vector2();
        public Vector2 XAxis { get; set; } = new Vector2(1, 0);
        public Vector2 YAxis { get; set; } = new Vector2(0, 1);

        public Matrix3 Matrix => new Matrix3().Set(
            XAxis.X, YAxis.X, Origin.X,
            XAxis.Y, YAxis.Y, Origin.Y,
            0, 0, 1);

        public Matrix3 InverseMatrix => Matrix.Invert();

        public LcUCS Set(Vector2 origin, Vector2 xAxis, Vector2 yAxis)
        {
            Origin = origin?.Clone() ?? new Vector2();
            XAxis = xAxis?.Clone().Normalize() ?? new Vector2(1, 0);
            YAxis = yAxis?.Clone().Normalize() ?? new Vector2(0, 1);
            return this;
        }

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            if (!string.IsNullOrEmpty(Name))
                dict.Add("Name", Name);
            dict.Add("Origin", Origin);
            dict.Add("XAxis", XAxis);
            dict.Add("YAxis", YAxis);
            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            Name = props.GetString("Name");
            Origin = props.GetVector2("Origin") ?? new Vector2();
            XAxis = props.GetVector2("XAxis") ?? new Vector2(1, 0);
            YAxis = props.GetVector2("YAxis") ?? new Vector2(0, 1);
        }
    }

    public class UCSCollection : List<LcUCS>
    {
    }

    /// <summary>三维视图 (a saved 3D view).</summary>
    public class LcView3D : LcObject
    {
    }

    public class View3DtCollection : List<LcView3D>
    {
    }

    /// <summary>布局空间 (paper space layout): an element space with a name.</summary>
    public class LcLayoutSpace : ElementSpace
    {
        public string Name { get; set; }

        /// <summary>The layout's paper viewports; the drawing editor opens the layout on the first.</summary>
        public List<LcPViewport> PViewports { get; } = new List<LcPViewport>();

        public LcLayoutSpace()
        {
            Elements = new ElementCollection();
        }

        public LcLayoutSpace(LcDocument document) : this()
        {
            Document = document;
        }

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            if (!string.IsNullOrEmpty(Name))
                dict.Add("Name", Name);
            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            Name = props.GetString("Name");
        }
    }

    public class LayoutSpaceCollection : List<LcLayoutSpace>
    {
    }

    /// <summary>Creates the document's paper space layouts.</summary>
    public class LcLayoutManager
    {
        private readonly LcDocument _document;

        public LcLayoutManager(LcDocument document)
        {
            _document = document;
        }

        public LcLayoutSpace CreatePaper(string name)
        {
            var layout = new LcLayoutSpace(_document) { Name = name };
            _document.Layouts.Add(layout);
            return layout;
        }
    }

    /// <summary>An external reference of a drawing in an xref graph.</summary>
    public class XrefInfo
    {
    }

    /// <summary>一个扩展属性值.</summary>
    public class LcProperty
    {
        public string Name { get; set; }
        public object Value { get; set; }

        public LcProperty Clone() => new LcProperty { Name = Name, Value = Value };
    }

    /// <summary>Extension properties of an object, keyed by name.</summary>
    public class PropertyCollection : KeyedCollection<string, LcProperty>
    {
        protected override string GetKeyForItem(LcProperty item) => item.Name;
    }

    /// <summary>扩展属性分组: the values of one property group definition.</summary>
    public class LcPropertyGroup
    {
        public LcPropertyGroupDefinition Definition { get; set; }
        public PropertyCollection Properties { get; set; } = new PropertyCollection();

        public LcPropertyGroup Clone()
        {
            var clone = new LcPropertyGroup { Definition = Definition, Properties = new PropertyCollection() };
            foreach (var property in Properties)
                clone.Properties.Add(property.Clone());
            return clone;
        }
    }

    /// <summary>Property groups of an object, keyed by group name.</summary>
    public class LcPropertyGroupCollection : KeyedCollection<string, LcPropertyGroup>
    {
        protected override string GetKeyForItem(LcPropertyGroup item) => item.Definition?.Name;
    }
}
