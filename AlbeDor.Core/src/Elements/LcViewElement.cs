/*
 * Defines a view element made of a list of Profile2d regions and a list of element ids. Cloning,
 * the bounding box, translation and dictionary conversion are all built on those two lists. Clone
 * creates the object through the Document before Copy fills it, and the bounding box and
 * translation work region by region.
 */
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Core.Elements
{
    public class LcViewElement : LcElement
    {        
        public List<Profile2d> Regions;
        public List<long> ElePath;
        public LcViewElement() : base()
        {
            Type = BuiltinElementType.ViewElement;
            Regions = new List<Profile2d>();
            ElePath = new List<long>();
        }
        public override LcElement Clone()
        {
            LcViewElement ele = Document.CreateObject<LcViewElement>();
            ele.Copy(this);
            return ele;
        }

        public override void Copy(LcElement src)
        {
            base.Copy(src);
            // The source is read with as, so Copy expects another LcViewElement; each region is
            // cloned and appended to the list this object already holds.
            LcViewElement viewEle = src as LcViewElement;
            foreach (var v in viewEle.Regions)
            {
                Regions.Add(v.Clone() as Profile2d);
            }
            ElePath = viewEle.ElePath?.Clone();
        }
        public override Box2 GetBoundingBox()
        {
            // The box starts from Box2(null, null) and grows by union with each region's box, so
            // with no regions the result is that starting box.
            Box2 box2 = new Box2(null, null);
            for (int i = 0; i < Regions.Count; i++)
            {
                box2.Union(Regions[i].GetBoundingBox());
            }
            return box2;
        }
        public override void Translate(double dx, double dy)
        {
            foreach (var v in Regions)
            {
                v.Translate(new Vector2(dx, dy));
            }
        }
        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            if (props.ContainsKey("Regions"))
            {
                // Each stored region dictionary is rebuilt into a Profile2d through
                // FromDictionary; absent keys keep the lists the constructor created.
                Regions = props.GetObjects<List<Profile2d>, Profile2d>("Regions", (dic) =>
                {
                    Profile2d temp = new Profile2d();
                    temp.FromDictionary(dic);
                    return temp;
                });
            }
            if (props.ContainsKey("ElePath"))
            {
                ElePath = props.GetLongArray<List<long>>("ElePath");
            }
        }
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            Dictionary<string, PropertyObject> dic = base.ToDictionary(dict);
            // Regions are written as a list of their own dictionaries, the form the reader in
            // FromDictionary expects.
            dic.Add("Regions", Regions.Select(e=>e.ToDictionary()).ToList());
            dic.Add("ElePath", ElePath);
            return dic;
        }
    }
}
