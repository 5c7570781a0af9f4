/*
 * Groups a fixed-length array of child elements and forwards selection, hit tests, transforms and
 * bounding boxes to them. The array length is set by the constructor, two by default. Its slots
 * are filled by GenMembers during Initilize, or replaced by Copy or FromDictionary. Geometric
 * operations change only the members and then reset the composite's own bounding box.
 */
using AlbeDor.MathLib;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// 实体模型
    /// </summary>
    public class LcComposite : LcElement
    {
        #region 属性

        /// <summary>
        /// 成员
        /// </summary>
        [JsonInclude]
        protected LcElement[] Members { get; private set; }

        /// <summary>
        /// Callers get a read-only view of the array, so they cannot replace slots.
        /// </summary>
        public IReadOnlyCollection<LcElement> GetMembers() => System.Array.AsReadOnly(Members);

        /// <summary>
        /// The count is 0 when Members is null.
        /// </summary>
        public int MembersNum => Members?.Length ?? 0;

        private bool isSelected;
        public override bool IsSelected
        {
            get { return isSelected; }
            set
            {
                isSelected = value;
                // The selection flag is pushed down to every non-null member. Slots stay null
                // until GenMembers or Copy fills them.
                foreach (var item in Members)
                {
                    if (item != null)
                    {
                        item.IsSelected = value;
                    }
                }
            }
        }
        #endregion

        #region 构造函数
        public LcComposite(int membersNum) : base()
        {
            // The array is allocated empty here, and its length fixes how many members GenMembers
            // creates.
            Members = new LcElement[membersNum];
            Type = BuiltinElementType.Composite;
            IsFireChangedEvent = true;
        }

        public LcComposite() : this(2) { }

        /// <summary>
        /// 初始化组合元素级成员
        /// </summary>
        /// <param name="document"></param>
        public override void Initilize(LcDocument document)
        {
            // Members are generated before base initialization, and each one is then initialized
            // against the same document and given this composite as its parent.
            GenMembers();  //需在此处生成members

            base.Initilize(document);
            //为成员设置父元素
            foreach (var elem in Members)
            {
                elem.Initilize(document);
                elem.Parent = this;
            }
        }

        protected virtual void GenMembers()
        {
            for (int i = 0; i < Members.Length; i++)
            {
                // Each slot gets an LcLine built from coordinates 0, 3*(i+5), 9 and 3*(i+5). For i
                // = 0 these are 0, 15, 9, 15, and for i = 1 the second value becomes 18.
                // Subclasses can override this method to supply other members.
                Members[i] = new LcLine(0, 3 * (i + 5), 9, 3 * (i + 5));
            }
        }

        #endregion

        #region 实现方法
        public override LcElement Clone()
        {
            LcComposite cloned = this.Document.CreateObject<LcComposite>();
            // The clone's array is sized to the source's member count before Copy runs, so Copy's
            // count check passes.
            cloned.Members = new LcElement[this.MembersNum];
            cloned.Copy(this);
            return cloned;
        }

        public override void Copy(LcElement src)
        {
            base.Copy(src);
            var vsrc = src as LcComposite;
            // An empty or null array is sized to the source. Otherwise the counts must already
            // match, or an exception reports both counts.
            if (MembersNum == 0)
            {
                Members = new LcElement[vsrc.MembersNum];
            }

            if (vsrc.MembersNum == this.MembersNum)
            {
                for (int i = 0; i < vsrc.Members.Length; i++)
                {
                    // Each member is replaced by its own Clone, so the copy holds new member
                    // objects.
                    LcElement elem = vsrc.Members[i].Clone();
                    Members[i] = elem;
                }
            }
            else
            {
                throw new System.Exception($"{nameof(LcComposite)} Copy方法调用时发现Members数量异常 源成员数量：{vsrc.MembersNum}  当前成员数量：{MembersNum} ");
            }
        }

        public override Box2 GetBoundingBox()
        {
            // The box starts as Box2.Empty, and each member's box is passed to Union in turn.
            var box = Box2.Empty;
            foreach (var member in Members)
            {
                box.Union(member.GetBoundingBox());
            }
            return box;
        }

        public override Box2 GetBoundingBox(Matrix3 matrix)
        {
            var box = Box2.Empty;
            foreach (var member in Members)
            {
                box.Union(member.GetBoundingBox(matrix));
            }
            return box;
        }

        public override bool IntersectWithBox(Polygon2d testPoly, List<RefChildElement> intersectChildren = null)
        {
            foreach (var member in Members)
            {
                // The first member that meets the polygon makes the whole composite count as hit.
                if (member.IntersectWithBox(testPoly))
                {
                    return true;
                }
            }
            return false;
        }

        public override bool IncludedByBox(Polygon2d testPoly, List<RefChildElement> includedChildren = null)
        {
            // After a bounding-box rejection, every member must be inside the polygon, and any one
            // that is not returns false.
            if (!this.BoundingBox.IntersectsBox(testPoly.BoundingBox))
                return false;

            foreach (var member in Members)
            {
                if (!member.IncludedByBox(testPoly))
                {
                    return false;
                }
            }
            return true;
        }

        public override void Translate(double dx, double dy)
        {
            // The move is forwarded to each member. Scale, Rotate and Mirror below follow the same
            // pattern, and each ends with ResetBoundingBox so the composite's box follows its
            // members.
            foreach (var member in this.Members)
            {
                member.Translate(dx, dy);
            }
            this.ResetBoundingBox();
        }

        public override void Scale(Vector2 basePoint, double scaleFactor)
        {
            foreach (var member in this.Members)
            {
                member.Scale(basePoint, scaleFactor);
            }
            this.ResetBoundingBox();
        }

        public override void Rotate(Vector2 basePoint, double rotateAngle)
        {
            foreach (var member in this.Members)
            {
                member.Rotate(basePoint, rotateAngle);
            }
            this.ResetBoundingBox();
        }

        public override void Mirror(Vector2 axisStart, Vector2 axisEnd)
        {
            foreach (var member in this.Members)
            {
                member.Mirror(axisStart, axisEnd);
            }
            this.ResetBoundingBox();
        }

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            dict.Add("Members", this.Members);
            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            // The stored member list replaces the whole array, whatever its earlier length or
            // contents from the constructor or GenMembers.
            var members = props.GetElements<List<LcElement>, LcElement>("Members", this.Document);
            this.Members = new LcElement[members.Count];
            for (int i = 0; i < members.Count; i++)
            {
                this.Members[i] = members[i];
            }
        }
        #endregion
    }
}
