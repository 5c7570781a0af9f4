/*
 * Represents a group element that carries a component definition and its own Uuid. It stores the
 * definition as its Uuid when serialized and resolves it back from the document's used definitions
 * on load. GetStyleShapes collects drawable curves from the component instances in the group, and
 * Update passes a new width, height and code to subscribers of DoorWindowStyleChanged.
 */
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace AlbeDor.Core
{
    //定制门窗使用的样式实体
    public class LcComponentCustomStyle : LcGroup
    {
        public LcComponentDefinition ComDef { get; set; }

        public string Uuid { get; set; }

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            // Only the definition's Uuid is written, and FromDictionary resolves it again.
            if (ComDef != null)
                dict.Add(nameof(ComDef), ComDef.Uuid);
            if (!string.IsNullOrEmpty(nameof(Uuid)))
                dict.Add(nameof(Uuid), Uuid);
            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            if (props.ContainsKey(nameof(ComDef)))
            {
                string uuid = props.GetString(nameof(ComDef));
                // Document must be set here. ComDef becomes null when no used definition has that
                // Uuid.
                ComDef = Document.UsedComponentDefinitions.FirstOrDefault(x => x.Uuid == uuid);
            }
            if (props.ContainsKey(nameof(Uuid)))
            {
                Uuid = props.GetString(nameof(Uuid));
            }
        }

        public override string ToString()
        {
            return base.ToString();
        }

        //获取绘制样式曲线
        public List<Curve2d> GetStyleShapes()
        {
            List<Curve2d> shapes = new List<Curve2d>();
            foreach (LcElement element in Elements)
            {
                // DirectComponent elements are skipped, and elements of any other type outside
                // LcComponentInstance add nothing.
                if (element is DirectComponent)
                    continue;
                else if (element is LcComponentInstance lcInstance)
                {
                    List<Curve2dGroup> curve2ds = lcInstance.GetShapesToDraw();
                    foreach (Curve2dGroup curve2Group in curve2ds)
                    {
                        ListEx<Curve2d> curve2d = curve2Group.Curve2ds;
                        shapes.AddRange(curve2d);
                    }
                }
            }
            return shapes;
        }

        public void Update(double width, double height, string code)
        {
            // Does nothing when no handler is subscribed.
            DoorWindowStyleChanged?.Invoke(width, height, code);
        }
        public event DoorWindowStyleChangedEvent DoorWindowStyleChanged;
    }
}
