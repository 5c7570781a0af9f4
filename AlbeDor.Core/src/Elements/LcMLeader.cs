/*
 * Models a leader made of a tolerance point, a horizontal dogleg and a text location, with
 * optional text, colour and style. Geometry queries derive the dogleg point from TextLocation and
 * DoglegLength and treat the leader as two segments meeting there. Copying clones the points, text
 * and 3D transform but shares the text style, and serialization stores the style by name and
 * resolves it against the owning document on load. The 3D members have mostly empty hooks, and
 * batch notifications are passed to a default handler.
 */
using AlbeDor.Core.Text;
using AlbeDor.MathLib;
using System.Collections.Generic;
using System.Text.Json;

namespace AlbeDor.Core.Elements;

/// <summary>
/// 引线
/// </summary>
public class LcMLeader : LcElement,IElement3d
{
    /// <summary>
    /// Start of the leader line; together with TextLocation it spans the bounding box.
    /// </summary>
    public Vector2 ToleranceLocation { get; set; }
    public double DoglegLength { get; set; }
    public Vector2 TextLocation { get; set; }
    public Color TextColor { get; set; }
    public double TextHeight { get; set; }
    public LcTextStyle TextStyle { get; set; }
    public LcMText Text { get; set; }

    public LcMLeader() : base()
    {
        Type = BuiltinElementType.MLeader;
    }

    /// <summary>
    /// Starts as a fresh Transform3d so it is non-null before any copy or load.
    /// </summary>
    public Transform3d Transform3d { get; set; } = new Transform3d();

    private object _action;

    /// <summary>The 3D action registered for this element type, looked up until one is found.</summary>
    public object Rt3DAction
    {
        get
        {
            if (_action == null)
            {
                LcDocument.Element3dActions.TryGetValue(Type, out _action);
            }
            return _action;
        }
    }

    /// <summary>
    /// Public field backing Snap3dPoints; both expose the same list, which starts empty and is not
    /// filled in this class.
    /// </summary>
    public ListEx<Vector3> snap3dPoints = new ListEx<Vector3>();

    public ListEx<Vector3> Snap3dPoints => snap3dPoints;

    public void ResetCache()
    {
    }

    public override LcElement Clone()
    {
        // Uses the document's factory when the element belongs to one; a detached element falls
        // back to the constructor and skips Initilize.
        var leader = Document != null ? Document.CreateObject<LcMLeader>() : new LcMLeader();
        leader.Copy(this);
        if (Document != null)
            leader.Initilize(Document);
        return leader;
    }

    public override void Copy(LcElement src)
    {
        base.Copy(src);
        var leader = (LcMLeader)src;
        ToleranceLocation = leader.ToleranceLocation?.Clone();
        DoglegLength = leader.DoglegLength;
        TextLocation = leader.TextLocation?.Clone();
        TextColor = leader.TextColor;
        TextHeight = leader.TextHeight;
        // The style is shared by reference, not cloned, matching how FromDictionary resolves it
        // from the document's TextStyles.
        TextStyle = leader.TextStyle;
        Text = leader.Text?.Clone() as LcMText;
        Transform3d = leader.Transform3d?.Clone();
    }

    public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
    {
        dict = base.ToDictionary(dict);
        dict.Add("ToleranceLocation", ToleranceLocation);
        dict.Add("DoglegLength", DoglegLength);
        dict.Add("TextLocation", TextLocation);
        // Colour, style and text are optional keys, written only when set; the style is saved as
        // its name alone.
        if (TextColor != null)
            dict.Add("TextColor", TextColor);
        dict.Add("TextHeight", TextHeight);
        if (TextStyle != null)
            dict.Add("TextStyleName", TextStyle.StyleName);
        if (Text != null)
            dict.Add("Text", Text);
        dict.Add("Transform3d", Transform3d);
        return dict;
    }

    /// <summary>The style is looked up by name in the owning document, as LcMText does.</summary>
    public override void FromDictionary(Dictionary<string, PropertyObject> props)
    {
        // Base properties are read first, before this class's keys.
        base.FromDictionary(props);
        ToleranceLocation = props.GetVector2("ToleranceLocation");
        DoglegLength = props.GetDouble("DoglegLength");
        TextLocation = props.GetVector2("TextLocation");
        TextColor = props.GetColor("TextColor");
        TextHeight = props.GetDouble("TextHeight");
        // Without the key, TextStyle keeps its current value; with it, the name is resolved by
        // indexing Document.TextStyles.
        if (props.ContainsKey("TextStyleName"))
            TextStyle = Document.TextStyles[props.GetString("TextStyleName")];
        Text = props.GetElement<LcMText>("Text", Document);
        Transform3d = props.GetTransform3("Transform3d");
    }

    public override Box2 GetBoundingBox()
    {
        // Spanned by the two end points only; the text's own extent is not included.
        return new Box2().SetFromPoints(ToleranceLocation, TextLocation);
    }

    public override Box2 GetBoundingBox(Matrix3 matrix)
    {
        return new Box2().SetFromPoints(matrix.MultiplyPoint(ToleranceLocation),
            matrix.MultiplyPoint(TextLocation));
    }

    public override bool IntersectWithBox(Polygon2d testPoly, List<RefChildElement> intersectChildren = null)
    {
        if (!this.BoundingBox.IntersectsBox(testPoly.BoundingBox))
            return false;
        // The dogleg point sits DoglegLength to the left of the text at the same height:
        // TextLocation (50, 20) with DoglegLength 5 gives (45, 20).
        var dogLeg = new Vector2(TextLocation.X - DoglegLength, TextLocation.Y);
        // True if either segment crosses the polygon's edges or lies wholly inside it, so a leader
        // fully inside the selection also counts.
        return Intersect2d.IsPolygonWithLine(testPoly.Points, ToleranceLocation, dogLeg)
            || Intersect2d.IsPolygonWithLine(testPoly.Points, TextLocation, dogLeg)
            || Polygon2d.ContainLine(testPoly.Points, TextLocation, dogLeg)
            || Polygon2d.ContainLine(testPoly.Points, ToleranceLocation, dogLeg);
    }

    /// <summary>
    /// Inclusion needs both segments fully inside the polygon.
    /// </summary>
    public override bool IncludedByBox(Polygon2d testPoly, List<RefChildElement> includedChildren = null)
    {
        if (!this.BoundingBox.IntersectsBox(testPoly.BoundingBox))
            return false;
        var dogLeg = new Vector2(TextLocation.X - DoglegLength, TextLocation.Y);
        return Polygon2d.ContainLine(testPoly.Points, ToleranceLocation, dogLeg)
            && Polygon2d.ContainLine(testPoly.Points, TextLocation, dogLeg);
    }

    /// <summary>
    /// No-op 3D lifecycle hooks; this element does nothing after its model is created, rendered,
    /// removed or changed.
    /// </summary>
    public void OnModelCreateAfter(ModelObject node)
    {
    }

    public void OnNodeRenderAfter(ModelNode node)
    {
    }

    public void OnModelRemoveAfter(ModelObject node)
    {
    }

    public void OnModelChangeAfter(ModelObject node)
    {
    }

    /// <summary>
    /// Batch notifications are handled entirely by the shared default implementation.
    /// </summary>
    public void OnModelBatchNotify(IDictionary<DirtyType, List<ModelNode>> groupedNodes)
    {
        this.DefaultOnModelBatchNotify(groupedNodes);
    }
}
