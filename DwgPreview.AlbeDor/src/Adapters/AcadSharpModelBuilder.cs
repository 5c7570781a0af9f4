/*
 * Converts an ACadSharp CadDocument into an LcDocument for preview. InitializeResources imports
 * text styles, line types and layers into the target document. BuildModelSpace then walks the
 * model-space entities, sends each one through ConvertEntity, adds each result to the model space,
 * and records a SourceEntity for every entity with its issues and bounds. ConvertEntity maps
 * object-coordinate points to world 2D through AcadSharpOcsTransform and converts Insert and
 * Dimension blocks recursively through GetOrCreateBlock. Shared state links these steps: the block
 * cache, the set of blocks being converted, the MText widths keyed by element id, and the
 * style-issue map that InitializeResources fills.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using ACadSharp;
using ACadSharp.Tables.Collections;
using CSMath;
using AlbeDor.Drawing.Actions.Action;
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Core.Enums;
using AlbeDor.Drawing.Actions;
using AlbeDor.MathLib;
using AlbeDor.MathLib.Hatch;
using ThreeJs4Net;
using static CSMath.MathHelper;
using ACE = ACadSharp.Entities;
using AlbeDorEntities = AlbeDor.Core.Elements;
namespace DwgPreview.AlbeDor.Adapters
{
    /// <summary>
    /// Holds per-document state, and nothing clears the caches, so one instance serves one
    /// CadDocument conversion.
    /// </summary>
    internal sealed class AcadSharpModelBuilder
    {
        private LcDocument _document; private CadDocument _cad;
        /// <summary>
        /// Keys in blocks are "block:" or "dimension:" plus the record name, so one record can be
        /// cached once as a plain block and once as dimension display content. convertingBlocks
        /// holds the keys still being built, which is how cycles are detected.
        /// </summary>
        private readonly Dictionary<string, LcBlock> blocks; private readonly HashSet<string> convertingBlocks;
        /// <summary>
        /// textLayoutWidths maps an LcMText element Id to the source RectangleWidth before layout
        /// changes BoxWidth. Dimension display preparation reads it later. textStyleIssues maps a
        /// style name to the messages raised when that style was imported.
        /// </summary>
        private readonly Dictionary<long, double> textLayoutWidths; private Dictionary<string, string[]> textStyleIssues;
        private readonly CadLineTypes lineTypes;
        /// <summary>
        /// Every name lookup is case-insensitive to match CAD table names. The line type helper
        /// takes the header's global LineTypeScale once, at construction time.
        /// </summary>
        public AcadSharpModelBuilder(LcDocument document, CadDocument cadDocument){_document=document;_cad=cadDocument;blocks=new Dictionary<string, LcBlock>(StringComparer.OrdinalIgnoreCase);convertingBlocks=new HashSet<string>(StringComparer.OrdinalIgnoreCase);textLayoutWidths=new Dictionary<long,double>();textStyleIssues=new Dictionary<string,string[]>(StringComparer.OrdinalIgnoreCase);lineTypes=new CadLineTypes(_document,_cad.Header.LineTypeScale);ResourceIssues=new List<string>();}
        /// <summary>
        /// ResourceIssues only collects messages from resolving layer line types. Until
        /// InitializeResources has run, the style-issue map is empty and Layer creates missing
        /// layers lazily with default colour and Continuous line type.
        /// </summary>
        internal List<string> ResourceIssues { get; } internal void InitializeResources()
        {
            // Replaces the empty map from the constructor, so later calls to TextStyleName can
            // report import problems for each style.
            textStyleIssues=AcadSharpTextStyles.Import(_document,_cad);
            // Each line type is registered with its segment lengths as the dash pattern. The flag
            // is true when any segment is a shape or text element.
            foreach(ACadSharp.Tables.LineType lt in _cad.LineTypes) lineTypes.Import(lt.Name,lt.Description,lt.Segments.Select(segment=>segment.Length).ToArray(),lt.Segments.Any(segment=>segment.IsShape||segment.IsText));
            // Layer finds or creates the target layer. Then colour, colour hint, on/off, frozen
            // state and resolved line type are copied onto it. A null layer line type name is
            // still passed to the resolver.
            foreach(ACadSharp.Tables.Layer layer in _cad.Layers){LcLayer target=Layer(layer.Name);target.Color=GetLayerColor(layer.Color);CadColorHints.SetLayer(_document,target.Name,ColorKind(layer.Color));target.IsOff=!layer.IsOn;target.IsFrozen=layer.Flags.HasFlag(ACadSharp.Tables.LayerFlags.Frozen);target.SetLineType(_document.LineTypes[LineTypeName(layer.LineType?.Name,ResourceIssues)]);}
        }
        /// <summary>
        /// Sources holds one record for every model-space entity, including failed or skipped ones.
        /// Model holds only converted elements, so Sources can be longer than Model.
        /// </summary>
        internal (List<SourceEntity> Sources,List<LcElement> Model) BuildModelSpace()
        {
            var sources=new List<SourceEntity>();var model=new List<LcElement>();
            foreach(ACE.Entity source in _cad.ModelSpace.Entities)
            {
                // The handle is stored as uppercase hex, and an entity without a layer is reported
                // on layer "0".
                var raw=new SourceEntity{Handle=source.Handle.ToString("X"),Type=source.GetType().Name,Layer=source.Layer?.Name??"0"};
                // Dimension metadata is captured on its own. If reading it fails, the failure is
                // noted and conversion is still attempted.
                if(source is ACE.Dimension dimension){try{raw.Dimension=new DimensionSource(dimension.Measurement,dimension.Text??"",dimension.Block?.Name);}catch(Exception ex){raw.PreviewIssues.Add("Dimension source metadata unavailable: "+ex.Message);}}
                // Failures are caught for each entity so that one bad entity does not stop the
                // loop. A null result, meaning skipped or unsupported, leaves AlbeDorId unset.
                // Bounds are stored as min X, Y, Z then max X, Y, Z, with both Z values set to 0.
                try{LcElement converted=ConvertEntity(source,raw.PreviewIssues);if(converted!=null){_document.ModelSpace.Elements.Add(converted);model.Add(converted);raw.AlbeDorId=converted.Id;raw.ConvertedType=converted.GetType().Name;Box2 bounds=DrawingBounds.Capture(converted,raw);if(bounds!=null)raw.Bounds=new[]{bounds.Min.X,bounds.Min.Y,0,bounds.Max.X,bounds.Max.Y,0};}}catch(Exception ex){raw.PreviewIssues.Add("图元转换失败: "+ex.Message);}
                // This fixed issue is appended to every source whether or not conversion
                // succeeded.
                raw.Issues.Add("ACadSharp 后端暂未绑定经过验证的原生几何事实");sources.Add(raw);
            }
            return(sources,model);
        }
        /// <summary>
        /// Returns null for unsupported, degenerate or skipped entities and appends the reason to
        /// issues. It throws on some invalid data: an Insert without a block, a zero scale, an
        /// incomplete pattern hatch, or a cyclic block. dimensionDisplay is true while converting
        /// dimension display block content, and it suppresses MText adaptation.
        /// </summary>
        internal LcElement ConvertEntity(ACE.Entity entity, List<string> issues, bool dimensionDisplay=false)
        {
            LcElement element=null;
            switch(entity)
            {
                case ACE.Line line:
                    // Line end points are used as-is without an OCS transform, and Z is dropped.
                    element=_document.CreateObject<AlbeDorEntities.LcLine>(new Vector2(line.StartPoint.X,line.StartPoint.Y),new Vector2(line.EndPoint.X,line.EndPoint.Y));break;
                // The guard leaves Arc entities to their own case below, because an Arc also
                // matches ACE.Circle.
                case ACE.Circle circle when entity is not ACE.Arc:
                    var circleCenter=AcadSharpOcsTransform.For(circle.Normal).ToWorld2D(circle.Center.X,circle.Center.Y,circle.Center.Z);element=_document.CreateObject<AlbeDorEntities.LcCircle>(new Vector2(circleCenter.Item1,circleCenter.Item2),circle.Radius);break;
                case ACE.Arc cadArcEntity:
                    // The centre and both angles go through the normal's transform, so arcs on a
                    // flipped plane keep their world sweep.
                    var arcTransform=AcadSharpOcsTransform.For(cadArcEntity.Normal);var arcCenter=arcTransform.ToWorld2D(cadArcEntity.Center.X,cadArcEntity.Center.Y,cadArcEntity.Center.Z);arcTransform.TransformArcAngles(cadArcEntity.StartAngle,cadArcEntity.EndAngle,out double arcStart,out double arcEnd);LcArc arcElement=_document.CreateObject<AlbeDorEntities.LcArc>(new Vector2(arcCenter.Item1,arcCenter.Item2),cadArcEntity.Radius,arcStart,arcEnd,false);
                    // The cached start, end and mid points are recomputed from the transformed
                    // centre, angles and radius so they agree with the arc's stored fields.
                    arcElement.Arc.Startp=Arc2d.GetArcPoint(arcElement.Center,arcElement.StartAngle,arcElement.Radius);arcElement.Arc.Endp=Arc2d.GetArcPoint(arcElement.Center,arcElement.EndAngle,arcElement.Radius);arcElement.Arc.Midp=arcElement.Arc.GetMidPoint();element=arcElement;break;
                case ACE.LwPolyline lightweight:
                    var lightweightTransform=AcadSharpOcsTransform.For(lightweight.Normal);LcPolyLine polyline=_document.CreateObject<AlbeDorEntities.LcPolyLine>();
                    // A closed polyline gets one segment per vertex, the last one wrapping back to
                    // vertex 0; an open one gets one fewer. For example, 4 vertices give 4
                    // segments when closed and 3 when open. With no vertices the open count is -1
                    // and the loop does not run.
                    polyline.Curve2ds=new LcListCurve();polyline.LineWidths=new LcListLineWidths();int vertexCount=lightweight.Vertices.Count,segmentCount=lightweight.IsClosed?vertexCount:vertexCount-1;
                    // The bulge is negated when normal Z is negative because the plane is
                    // mirrored. k offsets the centre from the chord midpoint along the
                    // perpendicular. For bulge 1 on the chord (0,0)–(2,0): k=0, centre (1,0),
                    // radius 2·2/4=1, sweep 4·atan(1)=π. Coincident points give a zero or
                    // non-finite radius, and that segment falls back to a line. The final flag is
                    // true for negative bulge, which is clockwise.
                    for(int i=0;i<segmentCount;i++){var a=lightweight.Vertices[i];var b=lightweight.Vertices[(i+1)%vertexCount];var pa=lightweightTransform.ToWorld2D(a.Location.X,a.Location.Y,lightweight.Elevation);var pb=lightweightTransform.ToWorld2D(b.Location.X,b.Location.Y,lightweight.Elevation);var bulge=lightweightTransform.Normal.Z<0?-a.Bulge:a.Bulge;if(bulge==0)polyline.Curve2ds.Add(new Line2d(new Vector2(pa.Item1,pa.Item2),new Vector2(pb.Item1,pb.Item2)));else{double dx=pb.Item1-pa.Item1,dy=pb.Item2-pa.Item2,k=(1/bulge-bulge)/4;Vector2 center=new Vector2(pa.Item1+dx/2-dy*k,pa.Item2+dy/2+dx*k);double radius=Math.Sqrt(dx*dx+dy*dy)*(Math.Abs(bulge)+1/Math.Abs(bulge))/4;double start=Math.Atan2(pa.Item2-center.Y,pa.Item1-center.X);if(!PreviewCompatibility.IsFinite(radius)||radius<=0||!PreviewCompatibility.IsFinite(center.X)||!PreviewCompatibility.IsFinite(center.Y))polyline.Curve2ds.Add(new Line2d(new Vector2(pa.Item1,pa.Item2),new Vector2(pb.Item1,pb.Item2)));else polyline.Curve2ds.Add(new Arc2d(start,start+4*Math.Atan(bulge),center,radius,bulge<0));}
                    // A vertex width is used only if it is positive; otherwise the polyline's
                    // ConstantWidth applies. One width pair is added per segment, so the widths
                    // list stays the same length as Curve2ds.
                    double sw=a.StartWidth>0?a.StartWidth:lightweight.ConstantWidth,ew=a.EndWidth>0?a.EndWidth:lightweight.ConstantWidth;polyline.LineWidths.Add((sw,ew));}
                    // The Plinegen flag is passed as a hint on whether the line type pattern runs
                    // continuously through vertices.
                    polyline.IsClosed=lightweight.IsClosed;PolylinePatternHints.Set(polyline,lightweight.Flags.HasFlag(ACE.LwPolylineFlags.Plinegen));element=polyline;break;
                case ACE.Polyline2D legacyPolyline:
                    var legacyTransform=AcadSharpOcsTransform.For(legacyPolyline.Normal);LcPolyLine legacy=_document.CreateObject<AlbeDorEntities.LcPolyLine>();
                    // This follows the same segment, bulge and fallback rules as the lightweight
                    // case, but reads Vertex2D items from a copied list.
                    legacy.Curve2ds=new LcListCurve();legacy.LineWidths=new LcListLineWidths();List<ACE.Vertex2D> vertices=legacyPolyline.Vertices.ToList();int count=vertices.Count;int max=legacyPolyline.IsClosed?count:count-1;
                    for(int i=0;i<max;i++)
                    {
                        ACE.Vertex2D v1=vertices[i],v2=vertices[(i+1)%count];var p1=legacyTransform.ToWorld2D(v1.Location.X,v1.Location.Y,legacyPolyline.Elevation);var p2=legacyTransform.ToWorld2D(v2.Location.X,v2.Location.Y,legacyPolyline.Elevation);var bulge=legacyTransform.Normal.Z<0?-v1.Bulge:v1.Bulge;if(bulge==0)legacy.Curve2ds.Add(new Line2d(new Vector2(p1.Item1,p1.Item2),new Vector2(p2.Item1,p2.Item2)));else{double dx=p2.Item1-p1.Item1,dy=p2.Item2-p1.Item2,k=(1/bulge-bulge)/4;var center=new Vector2(p1.Item1+dx/2-dy*k,p1.Item2+dy/2+dx*k);double radius=Math.Sqrt(dx*dx+dy*dy)*(Math.Abs(bulge)+1/Math.Abs(bulge))/4;double start=Math.Atan2(p1.Item2-center.Y,p1.Item1-center.X);if(!PreviewCompatibility.IsFinite(radius)||radius<=0||!PreviewCompatibility.IsFinite(center.X)||!PreviewCompatibility.IsFinite(center.Y))legacy.Curve2ds.Add(new Line2d(new Vector2(p1.Item1,p1.Item2),new Vector2(p2.Item1,p2.Item2)));else legacy.Curve2ds.Add(new Arc2d(start,start+4*Math.Atan(bulge),center,radius,bulge<0));}
                        // Non-positive vertex widths fall back to the polyline's default
                        // StartWidth and EndWidth, not a single constant width.
                        double sw=v1.StartWidth>0?v1.StartWidth:legacyPolyline.StartWidth,ew=v1.EndWidth>0?v1.EndWidth:legacyPolyline.EndWidth;legacy.LineWidths.Add((sw,ew));
                    }
                    legacy.IsClosed=legacyPolyline.IsClosed;PolylinePatternHints.Set(legacy,legacyPolyline.Flags.HasFlag(ACE.PolylineFlags.ContinuousLinetypePattern));element=legacy;break;
                case ACE.Ellipse ellipse:
                    // The major axis length and rotation come from the X,Y of the major-axis
                    // vector, and minor is major times RadiusRatio. For a negative normal the
                    // parameters are mirrored so the sweep still runs forward: start 0 and end π/2
                    // become start 3π/2 and end 2π. The centre is used without an OCS transform.
                    XYZ majorEnd=ellipse.MajorAxisEndPoint;double major=Math.Sqrt(majorEnd.X*majorEnd.X+majorEnd.Y*majorEnd.Y),minor=major*ellipse.RadiusRatio,rotation=Math.Atan2(majorEnd.Y,majorEnd.X);element=_document.CreateObject<AlbeDorEntities.LcEllipse>(new Vector2(ellipse.Center.X,ellipse.Center.Y),major,minor,rotation,ellipse.Normal.Z<0?2*Math.PI-ellipse.EndParameter:ellipse.StartParameter,ellipse.Normal.Z<0?2*Math.PI-ellipse.StartParameter:ellipse.EndParameter);break;
                case ACE.TextEntity text:
                    var textTransform=AcadSharpOcsTransform.For(text.Normal);var a1=textTransform.ToWorld2D(text.InsertPoint.X,text.InsertPoint.Y,text.InsertPoint.Z);LcText textElement;
                    // Attribute definitions become CadAttributeDefinition unless they are constant
                    // and not hidden. Constant, visible ones are drawn as plain preview text.
                    if(text is ACE.AttributeDefinition attributeDefinition&&(!attributeDefinition.Flags.HasFlag(ACE.AttributeFlags.Constant)||attributeDefinition.Flags.HasFlag(ACE.AttributeFlags.Hidden))){var definition=_document.CreateObject<CadAttributeDefinition>();definition.Tag=attributeDefinition.Tag;definition.NormalTextstring=attributeDefinition.Value??"";textElement=definition;}else textElement=_document.CreateObject<CadPreviewText>();
                    textElement.TextString=text.Value??"";if(text is ACE.AttributeDefinition definitionSource)textElement.Tag=definitionSource.Tag;textElement.TextStyleName=TextStyleName(text.Style?.Name,issues);textElement.Height=text.Height;textElement.WidthFactor=text.WidthFactor;
                    var a2=textTransform.ToWorld2D(text.AlignmentPoint.X,text.AlignmentPoint.Y,text.AlignmentPoint.Z);
                    // The rotation is transformed into the world plane and then converted from
                    // radians to degrees. CadTextPlacement receives both the insert and alignment
                    // points and chooses between them according to the alignment codes.
                    CadTextPlacement.Apply(textElement,(int)text.HorizontalAlignment,(int)text.VerticalAlignment,new Vector2(a1.Item1,a1.Item2),new Vector2(a2.Item1,a2.Item2),textTransform.TransformAngle(text.Rotation)*180/Math.PI,text.Mirror.HasFlag(ACE.TextMirrorFlag.Backward),text.Mirror.HasFlag(ACE.TextMirrorFlag.UpsideDown),textTransform.IsNegativeWorldPlane,issues,text.Style?.Filename,text.ObliqueAngle);
                    element=textElement;break;
                case ACE.MText multiline:
                    // The source RectangleWidth is recorded under the new element's Id before
                    // layout. Rotation is converted to degrees, Endpoint is the first point plus
                    // BoxWidth along X, and any unmapped attachment point falls back to TopLeft.
                    LcMText mtext=_document.CreateObject<AlbeDorEntities.LcMText>();textLayoutWidths[mtext.Id]=multiline.RectangleWidth;mtext.TextStyleName=TextStyleName(multiline.Style?.Name,issues);mtext.TextStyle=_document.TextStyles[mtext.TextStyleName];mtext.TextHeight=multiline.Height;mtext.LineSpacingFactor=multiline.LineSpacing;mtext.LineSpacingStyle=multiline.LineSpacingStyle==ACE.LineSpacingStyleType.Exact?LineSpacingStyle.Exactly:LineSpacingStyle.AtLeast;mtext.Contents=multiline.Value??"";mtext.Mtext=mtext.Contents;mtext.Rotation=multiline.Rotation*180/Math.PI;mtext.Location=new Vector2(multiline.InsertPoint.X,multiline.InsertPoint.Y);mtext.Firstpoint=mtext.Location.Clone();mtext.BoxWidth=multiline.RectangleWidth;mtext.Endpoint=mtext.Firstpoint.Clone().Add(mtext.BoxWidth,0);mtext.TextAlignment=multiline.AttachmentPoint switch{ACE.AttachmentPointType.TopLeft=>Alignment.TopLeft,ACE.AttachmentPointType.TopCenter=>Alignment.TopCenter,ACE.AttachmentPointType.TopRight=>Alignment.TopRight,ACE.AttachmentPointType.MiddleLeft=>Alignment.MiddleLeft,ACE.AttachmentPointType.MiddleCenter=>Alignment.MiddleCenter,ACE.AttachmentPointType.MiddleRight=>Alignment.MiddleRight,ACE.AttachmentPointType.BottomLeft=>Alignment.BottomLeft,ACE.AttachmentPointType.BottomCenter=>Alignment.BottomCenter,ACE.AttachmentPointType.BottomRight=>Alignment.BottomRight,_=>Alignment.TopLeft};
                    // After the content is split into fragments and measured, the widest single
                    // fragment sets the minimum width the box may have.
                    mtext.ExplainToFragment();MTextAction.GetCharsWidth(new LcCanvasGlobal(),mtext);var fragments=mtext.MTextLines.SelectMany(line=>line.TextLists).ToArray();double requiredWidth=fragments.Select(f=>f.Width).DefaultIfEmpty(0).Max();
                    // With no positive box width, the width becomes the widest line, summing
                    // fragment widths between LineBreak fragments, but never less than the text
                    // height. For example, fragments 3 and 4, a break, then 5 give lines of 7 and
                    // 5, so the width is 7; with a height of 10 it is 10.
                    if(mtext.BoxWidth<=0){double width=0,maximum=0;foreach(LcMTextFragment fragment in fragments){if(fragment.LineBreak){maximum=Math.Max(maximum,width);width=0;}else width+=fragment.Width;}mtext.BoxWidth=Math.Max(mtext.TextHeight,Math.Max(maximum,width));mtext.Endpoint=mtext.Firstpoint.Clone().Add(mtext.BoxWidth,0);}
                    // The box is widened so that no single fragment overflows it.
                    if(mtext.BoxWidth<requiredWidth){mtext.BoxWidth=requiredWidth;mtext.Endpoint=mtext.Firstpoint.Clone().Add(mtext.BoxWidth,0);}
                    // Every line is given the final box width before ExplainMTextLines lays out
                    // the lines.
                    foreach(LcMTextLine line in mtext.MTextLines)line.Width=mtext.BoxWidth;
                    int shapeHeight=0,height=0;MTextAction.ExplainMTextLines(mtext,ref shapeHeight,ref height);element=mtext;
                    // Only non-dimension, single-column MText whose normal is +Z within 1e-9 is
                    // replaced by the adapted layout. All other MText returns the laid-out LcMText
                    // itself.
                    if(!dimensionDisplay&&!multiline.HasColumns&&Math.Abs(multiline.Normal.X)<1e-9&&Math.Abs(multiline.Normal.Y)<1e-9&&Math.Abs(multiline.Normal.Z-1)<1e-9)
                        element=CadMTextLayout.Adapt(_document,mtext,multiline.Style?.Filename,multiline.RectangleWidth,issues);break;
                case ACE.Solid solid:
                    // The solid's corners are joined in the order 1, 2, 4, 3, which follows the
                    // solid's corner order rather than a simple ring. When the fourth corner
                    // coincides with the third within 1e-9, a triangle 1, 2, 3 is used instead.
                    var solidTransform=AcadSharpOcsTransform.For(solid.Normal);var s1=solidTransform.ToWorld2D(solid.FirstCorner.X,solid.FirstCorner.Y,solid.FirstCorner.Z);var s2=solidTransform.ToWorld2D(solid.SecondCorner.X,solid.SecondCorner.Y,solid.SecondCorner.Z);var s3=solidTransform.ToWorld2D(solid.ThirdCorner.X,solid.ThirdCorner.Y,solid.ThirdCorner.Z);var s4=solidTransform.ToWorld2D(solid.FourthCorner.X,solid.FourthCorner.Y,solid.FourthCorner.Z);LcHatch solidHatch=_document.CreateObject<AlbeDorEntities.LcHatch>();CommonArray<Curve2d> loop=new CommonArray<Curve2d>();Vector2 corner1=new Vector2(s1.Item1,s1.Item2),corner2=new Vector2(s2.Item1,s2.Item2),corner3=new Vector2(s3.Item1,s3.Item2),corner4=new Vector2(s4.Item1,s4.Item2);if(corner4.DistanceTo(corner3)>1e-9){loop.append(new Line2d(corner1,corner2));loop.append(new Line2d(corner2,corner4));loop.append(new Line2d(corner4,corner3));loop.append(new Line2d(corner3,corner1));}else{loop.append(new Line2d(corner1,corner2));loop.append(new Line2d(corner2,corner3));loop.append(new Line2d(corner3,corner1));}
                    // The outline becomes the hatch's single boundary loop.
                    solidHatch.BoundaryLoops.appendLoop(loop,1);element=solidHatch;break;
                case ACE.Insert insert:
                    // A null block record throws, and the caller's handler records it. The block
                    // is converted or fetched from the cache before the reference to it is
                    // created.
                    if(insert.Block==null)throw new InvalidDataException("Insert entity has no BlockRecord");LcBlock sourceBlock=GetOrCreateBlock(insert.Block,issues);LcBlockRef reference=_document.CreateObject<AlbeDorEntities.LcBlockRef>(sourceBlock);
                    // The matrix maps the block's base point, which defaults to the origin, onto
                    // the insertion point.
                    var origin=insert.Block.BlockEntity?.BasePoint??XYZ.Zero;reference.Matrix=ComputeBlockMatrix(insert,origin);
                    foreach(ACE.AttributeEntity attribute in insert.Attributes){
                        // Multiline attributes use LcAttributeRef and single-line ones use
                        // CadPreviewAttributeRef.
                        LcAttributeRef created=attribute.MText==null?_document.CreateObject<CadPreviewAttributeRef>():_document.CreateObject<LcAttributeRef>();
                        if(attribute.MText!=null)issues.Add("Multiline attribute metric layout is not verified; retaining the existing attribute layout.");
                        created.Tag=attribute.Tag??"";created.TextString=attribute.Value??"";created.TextStyleName=TextStyleName(attribute.Style?.Name,issues);created.Height=attribute.Height;created.WidthFactor=attribute.WidthFactor;
                        var ot=AcadSharpOcsTransform.For(attribute.Normal);
                        var p1=ot.ToWorld2D(attribute.InsertPoint.X,attribute.InsertPoint.Y,attribute.InsertPoint.Z);
                        var p2=ot.ToWorld2D(attribute.AlignmentPoint.X,attribute.AlignmentPoint.Y,attribute.AlignmentPoint.Z);
                        // Attributes are placed in world coordinates through their own normal, not
                        // through the block matrix.
                        CadTextPlacement.Apply(created,(int)attribute.HorizontalAlignment,(int)attribute.VerticalAlignment,new Vector2(p1.Item1,p1.Item2),new Vector2(p2.Item1,p2.Item2),ot.TransformAngle(attribute.Rotation)*180/Math.PI,attribute.Mirror.HasFlag(ACE.TextMirrorFlag.Backward),attribute.Mirror.HasFlag(ACE.TextMirrorFlag.UpsideDown),ot.IsNegativeWorldPlane,issues,attribute.Style?.Filename,attribute.ObliqueAngle);
                        // An attribute is invisible when the entity is invisible or carries the
                        // Hidden flag, and Visible is always set to the inverse.
                        created.Layer=Layer(attribute.Layer?.Name).Name;created.Color=ConvertColor(attribute.Color);CadColorHints.Set(created,ColorKind(attribute.Color));created.Invisible=attribute.IsInvisible||attribute.Flags.HasFlag(ACE.AttributeFlags.Hidden);created.Visible=!created.Invisible;reference.AttributeCollection.Add(created);
                    }
                    element=reference;break;
                case ACE.Hatch hatch:
                    // The pattern is applied before any boundaries are added.
                    LcHatch converted=_document.CreateObject<AlbeDorEntities.LcHatch>();var hatchTransform=AcadSharpOcsTransform.For(hatch.Normal);AcadSharpHatchPatterns.Apply(hatch,converted,hatchTransform);
                    foreach(ACE.Hatch.BoundaryPath cadPath in hatch.Paths)
                    {
                        CommonArray<Curve2d> curves=new CommonArray<Curve2d>();
                        if(cadPath.IsPolyline)
                        {
                            // Only the first Polyline edge of the path is read. Each vertex's Z
                            // holds the bulge of the segment that follows it.
                            ACE.Hatch.BoundaryPath.Polyline boundary=cadPath.Edges.OfType<ACE.Hatch.BoundaryPath.Polyline>().FirstOrDefault();
                            if(boundary!=null&&boundary.Vertices.Count>=2)
                            {
                                int boundaryCount=boundary.Vertices.Count;
                                // The ring always wraps from the last vertex back to the first, so
                                // every polyline path is treated as closed. A path with fewer than
                                // two vertices produces no curves.
                                for(int i=0;i<boundaryCount;i++)
                                {
                                    XYZ first=boundary.Vertices[i],second=boundary.Vertices[(i+1)%boundaryCount];
                                    var p1=hatchTransform.ToWorld2D(first.X,first.Y,hatch.Elevation);
                                    var p2=hatchTransform.ToWorld2D(second.X,second.Y,hatch.Elevation);
                                    double bulge=hatchTransform.Normal.Z<0?-first.Z:first.Z;
                                    // Same bulge geometry as the polyline cases; a non-finite or
                                    // non-positive radius falls back to a straight line.
                                    if(bulge==0)curves.append(new Line2d(new Vector2(p1.Item1,p1.Item2),new Vector2(p2.Item1,p2.Item2)));
                                    else{double dx=p2.Item1-p1.Item1,dy=p2.Item2-p1.Item2,k=(1/bulge-bulge)/4;var center=new Vector2(p1.Item1+dx/2-dy*k,p1.Item2+dy/2+dx*k);double radius=Math.Sqrt(dx*dx+dy*dy)*(Math.Abs(bulge)+1/Math.Abs(bulge))/4;if(!PreviewCompatibility.IsFinite(radius)||radius<=0)curves.append(new Line2d(new Vector2(p1.Item1,p1.Item2),new Vector2(p2.Item1,p2.Item2)));else{double start=Math.Atan2(p1.Item2-center.Y,p1.Item1-center.X);curves.append(new Arc2d(start,start+4*Math.Atan(bulge),center,radius,bulge<0));}}
                                }
                            }
                        }
                        else
                        {
                            foreach(ACE.Hatch.BoundaryPath.Edge edge in cadPath.Edges)
                            {
                                switch(edge)
                                {
                                    case ACE.Hatch.BoundaryPath.Line line:
                                        var p1=hatchTransform.ToWorld2D(line.Start.X,line.Start.Y,hatch.Elevation);
                                        var p2=hatchTransform.ToWorld2D(line.End.X,line.End.Y,hatch.Elevation);curves.append(new Line2d(new Vector2(p1.Item1,p1.Item2),new Vector2(p2.Item1,p2.Item2)));break;
                                    case ACE.Hatch.BoundaryPath.Arc arc:
                                        var c=hatchTransform.ToWorld2D(arc.Center.X,arc.Center.Y,hatch.Elevation);
                                        double start=hatchTransform.TransformAngle(arc.StartAngle),end=hatchTransform.TransformAngle(arc.EndAngle);
                                        // The direction flag means clockwise, as in the bulge
                                        // cases, so it is !CounterClockWise. Mirroring on a
                                        // negative normal reverses it again.
                                        curves.append(new Arc2d(start,end,new Vector2(c.Item1,c.Item2),arc.Radius,hatchTransform.Normal.Z<0?arc.CounterClockWise:!arc.CounterClockWise));break;
                                    // Ellipse and spline edges are dropped silently for solid
                                    // hatches, but a pattern hatch cannot be filled without them,
                                    // so it throws.
                                    default:if(!hatch.IsSolid)throw new NotSupportedException("Pattern hatch boundary edge is not a line/arc: "+edge.GetType().Name);break;
                                }
                            }
                        }
                        // Paths that produced no curves add no loop, and the path flags are passed
                        // through as an integer.
                        if(curves.length()>0)converted.BoundaryLoops.appendLoop(curves,(int)cadPath.Flags);
                    }
                    // A pattern hatch needs one loop for every source path. A solid hatch accepts
                    // missing or empty paths.
                    if(!hatch.IsSolid&&(hatch.Paths.Count==0||converted.BoundaryLoops.numLoops()!=hatch.Paths.Count))throw new InvalidDataException("Pattern hatch has an empty or incomplete boundary.");
                    element=converted;break;
                case ACE.Spline spline:
                    // If polygonising fails or gives fewer than two points, fit points are used
                    // when there are at least two, otherwise control points.
                    if(!spline.TryPolygonalVertexes(64,out var splineVertices)||splineVertices.Count<2)splineVertices=spline.FitPoints.Count>=2?spline.FitPoints:spline.ControlPoints;
                    // Z is dropped and points within 1e-7 of the previous one are skipped. Fewer
                    // than two remaining points leaves the element null.
                    if(splineVertices.Count<2)break;var points=new List<Vector2>(splineVertices.Count);foreach(XYZ point in splineVertices){var p=new Vector2(point.X,point.Y);if(points.Count==0||p.DistanceTo(points[points.Count-1])>1e-7)points.Add(p);}if(points.Count<2)break;
                    // A closed spline adds a closing segment back to the first point. Every
                    // segment is a straight line with zero width.
                    var smoothPolyline=_document.CreateObject<AlbeDorEntities.LcPolyLine>();smoothPolyline.Curve2ds=new LcListCurve();smoothPolyline.LineWidths=new LcListLineWidths();int segmentCount2=spline.IsClosed?points.Count:points.Count-1;for(int i=0;i<segmentCount2;i++){var p1=points[i];var p2=points[(i+1)%points.Count];smoothPolyline.Curve2ds.Add(new Line2d(p1,p2));smoothPolyline.LineWidths.Add((0,0));}smoothPolyline.IsClosed=spline.IsClosed;element=smoothPolyline;break;
                case ACE.Dimension dimension:
                    if(dimension.Block!=null)
                    {
                        // Dimension mode gives the record a separate cache key and block name, so
                        // its display content never overwrites the plain block of the same record.
                        LcBlock displayBlock=GetOrCreateBlock(dimension.Block,issues,true);
                        // The width is looked up by the MText Id that ConvertEntity recorded.
                        // Dimension mode skips the MText adapter, so the block keeps those same
                        // elements.
                        foreach(LcMText displayText in displayBlock.Elements.OfType<LcMText>())DimensionText.Prepare(displayText,textLayoutWidths[displayText.Id]);
                        // If the display block is empty, conversion falls through to the plain
                        // text label below.
                        if(displayBlock.Elements.Count>0)
                        {
                            LcBlockRef displayReference=_document.CreateObject<AlbeDorEntities.LcBlockRef>(displayBlock);
                            var displayTransform=AcadSharpOcsTransform.For(dimension.Normal);
                            // The matrix is the identity, or an X mirror when the normal points to
                            // the negative side.
                            displayReference.Matrix=displayTransform.IsNegativeWorldPlane?new Matrix3(-1,0,0,0,1,0,0,0,1):new Matrix3(1,0,0,0,1,0,0,0,1);
                            element=displayReference;break;
                        }
                    }
                    // The user text wins if it is not blank. Otherwise the measurement is
                    // formatted with up to two decimals: 12.345 gives "12.35" and 10 gives "10". A
                    // zero or negative measurement gives no text and no element.
                    string dimensionText=string.IsNullOrWhiteSpace(dimension.Text)?(dimension.Measurement>0?dimension.Measurement.ToString("0.##",CultureInfo.InvariantCulture):""):dimension.Text;
                    if(string.IsNullOrWhiteSpace(dimensionText))break;
                    var transform=AcadSharpOcsTransform.For(dimension.Normal);
                    // The text middle point is used unless it is exactly zero, in which case the
                    // definition point is used.
                    var textPoint=dimension.TextMiddlePoint!=XYZ.Zero?dimension.TextMiddlePoint:dimension.DefinitionPoint;
                    var worldTextPoint=transform.ToWorld2D(textPoint.X,textPoint.Y,textPoint.Z);
                    // Height falls back to 2.5 when there is no style or the style's text height
                    // is not positive.
                    LcText dimensionLabel=_document.CreateObject<AlbeDorEntities.LcText>();dimensionLabel.TextString=dimensionText;dimensionLabel.TextStyleName=TextStyleName(dimension.Style?.Name,issues);dimensionLabel.Location=new Vector2(worldTextPoint.Item1,worldTextPoint.Item2);dimensionLabel.Height=dimension.Style!=null&&dimension.Style.TextHeight>0?dimension.Style.TextHeight:2.5;dimensionLabel.Rotation=transform.TransformAngle(dimension.TextRotation)*180/Math.PI;element=dimensionLabel;break;
                // A leader with fewer than two vertices fails the guard and reaches the default
                // case, so it is reported as an unsupported type.
                case ACE.Leader leader when leader.Vertices.Count>=2:
                    // Z is dropped and near-duplicate vertices within 1e-7 are removed; fewer than
                    // two points leaves no element.
                    List<Vector2> leaderPath=new List<Vector2>(leader.Vertices.Count);foreach(XYZ point in leader.Vertices){var p=new Vector2(point.X,point.Y);if(leaderPath.Count==0||p.DistanceTo(leaderPath[leaderPath.Count-1])>1e-7)leaderPath.Add(p);}if(leaderPath.Count<2)break;
                    // The leader becomes an open polyline of straight, zero-width segments.
                    LcPolyLine leaderLine=_document.CreateObject<AlbeDorEntities.LcPolyLine>();leaderLine.Curve2ds=new LcListCurve();leaderLine.LineWidths=new LcListLineWidths();for(int i=0;i<leaderPath.Count-1;i++){Vector2 a=leaderPath[i],b=leaderPath[i+1];leaderLine.Curve2ds.Add(new Line2d(a,b));leaderLine.LineWidths.Add((0,0));}leaderLine.IsClosed=false;element=leaderLine;break;
                case ACE.Point point:
                    element=_document.CreateObject<AlbeDorEntities.LcPoint>(new Vector2(point.Location.X,point.Location.Y));break;
                case ACE.Ray _:
                case ACE.XLine _:
                    // Rays and construction lines are unbounded, so they produce no element and
                    // only add an issue.
                    issues.Add("暂跳过构造线/射线，避免影响视口包围盒范围");break;
                default:issues.Add("暂不支持转换实体类型: " + entity.GetType().Name);break;
            }
            // Shared properties are set only on a converted element. The line type is resolved
            // from the entity's own name, with the layer's line type as a fallback input.
            // LineWeight is stored as the enum's integer value in invariant text.
            if(element!=null){element.Layer=Layer(entity.Layer?.Name).Name;element.Visible=!entity.IsInvisible;element.Color=ConvertColor(entity.Color);CadColorHints.Set(element,ColorKind(entity.Color));lineTypes.Apply(element,entity.LineType?.Name,entity.Layer?.LineType?.Name,entity.LineTypeScale,issues);element.LineWeight=((int)entity.LineWeight).ToString(CultureInfo.InvariantCulture);}
            return element;
        }
        /// <summary>
        /// A cache hit is returned unless the key is still being converted. In that case Add fails
        /// and a cycle is reported. The finally block removes the key even when conversion throws,
        /// so a later call can retry.
        /// </summary>
        private LcBlock GetOrCreateBlock(ACadSharp.Tables.BlockRecord record, List<string> issues, bool dimensionDisplay = false)
        {
            string key=(dimensionDisplay?"dimension:":"block:")+record.Name;
            // Dimension display blocks are named by prefix plus the record's hex handle; plain
            // blocks keep their record name.
            string name=dimensionDisplay?"DwgPreviewDimension_"+record.Handle.ToString("X"):record.Name;
            if(!convertingBlocks.Contains(key)&&blocks.TryGetValue(key,out var existing))return existing;
            if(!convertingBlocks.Add(key))throw new InvalidDataException("检测到循环嵌套图块定义: "+name);
            try
            {
                LcBlock block=_document.Blocks.FirstOrDefault(b=>b.Name.Equals(name,StringComparison.OrdinalIgnoreCase));
                // A document block with the same name, in any case, is reused after clearing its
                // elements, so converting again replaces its contents.
                if(block==null){block=_document.CreateObject<LcBlock>();block.Name=name;_document.Blocks.Add(block);}else block.Elements.Clear();
                // The block is cached before its children are converted, but a nested reference to
                // it still hits the cycle check because its key is in convertingBlocks.
                var origin=record.BlockEntity?.BasePoint??XYZ.Zero;block.BasePoint=new Vector2(origin.X,origin.Y);blocks[key]=block;
                // In dimension mode, points and invisible children are skipped. Each child is
                // converted in its own try block, so one failure is recorded and the rest
                // continue.
                foreach(ACE.Entity child in record.Entities)if(!dimensionDisplay||(child is not ACE.Point&&!child.IsInvisible))try
                {
                    LcElement converted=ConvertEntity(child,issues,dimensionDisplay);
                    // Attribute definitions inside a block are marked as in-block and not
                    // renderable, and their bounding box is reset.
                    if(converted is LcAttributeDefinition attrDef){attrDef.InBlock=true;attrDef.Renderable=false;attrDef.ResetBoundingBox();}
                    if(child is ACE.AttributeDefinition definition&&definition.Flags.HasFlag(ACE.AttributeFlags.Hidden)&&converted!=null)converted.Visible=false;
                    if(converted!=null)block.Elements.Add(converted);
                }catch(Exception ex){issues.Add($"Block {name} 图元 {child.Handle:X} 转换跳过: {ex.Message}");}
                return block;
            }finally{convertingBlocks.Remove(key);}
        }
        /// <summary>
        /// Builds the row-major affine matrix [a b tx; d e ty; 0 0 1]: scale, then rotate, then
        /// translate so that the base point lands on the insertion point. With scale 1, an angle of
        /// 90°, insertion (10,0) and base (1,0): a=0, b=-1, d=1, e=0, tx=10, ty=-1, so (1,0) maps
        /// to (10,0). Z scale is ignored.
        /// </summary>
        private static Matrix3 ComputeBlockMatrix(ACE.Insert insert, XYZ origin)
        {
            double sx=insert.XScale,sy=insert.YScale;
            // A zero X or Y scale would collapse the matrix, so it throws instead.
            if(Math.Abs(sx)<1e-9||Math.Abs(sy)<1e-9)throw new NotSupportedException("块缩放不得为零。");
            var transform=AcadSharpOcsTransform.For(insert.Normal);
            // On a plane with a negative normal, negating X scale reproduces the mirror seen from
            // above.
            if(transform.IsNegativeWorldPlane)sx=-sx;
            double angle=transform.TransformAngle(insert.Rotation);
            var p=transform.ToWorld2D(insert.InsertPoint.X,insert.InsertPoint.Y,insert.InsertPoint.Z);
            double c=Math.Cos(angle), s=Math.Sin(angle); double a=c*sx,b=-s*sy,d=s*sx,e=c*sy; double tx=p.Item1-a*origin.X-b*origin.Y,ty=p.Item2-d*origin.X-e*origin.Y;
            return new Matrix3(a,b,tx,d,e,ty,0,0,1);
        }
        /// <summary>
        /// A null name means layer "0". Lookup is case-insensitive. A missing layer is created with
        /// colour uint.MaxValue and the Continuous line type, then added to the document.
        /// </summary>
        private LcLayer Layer(string name){if(name==null)name="0";var existing=_document.Layers.FirstOrDefault(l=>l.Name.Equals(name,StringComparison.OrdinalIgnoreCase));if(existing!=null)return existing;var layer=_document.CreateObject<LcLayer>();layer.Name=name;layer.Color=uint.MaxValue;layer.SetLineType(_document.LineTypes["Continuous"]);_document.Layers.Add(layer);return layer;}
        /// <summary>
        /// ByLayer and ByBlock give Unknown, ACI index 7 gives ByBackground, and every other colour
        /// is Explicit.
        /// </summary>
        private static CadColorKind ColorKind(ACadSharp.Color color)=>color.IsByLayer||color.IsByBlock?CadColorKind.Unknown:color.Index==7?CadColorKind.ByBackground:CadColorKind.Explicit;
        private static uint GetLayerColor(ACadSharp.Color color)
        {
            // A true colour keeps its low 24 RGB bits with alpha forced to 0xFF.
            if(color.IsTrueColor)return unchecked((uint)(0xFF000000|(color.TrueColor&0x00FFFFFF)));
            // ACI indices from 1 to 255 are converted through netDxf's colour table; anything else
            // gives uint.MaxValue.
            if(color.Index>=1&&color.Index<=255)return (uint)netDxf.AciColor.FromCadIndex(color.Index).ToColor().ToArgb();
            return uint.MaxValue;
        }
        /// <summary>
        /// Returns "ByLayer", "ByBlock" or a decimal ARGB string. True colour 0x00FF00 becomes
        /// 0xFF00FF00, which is "4278255360". Indices outside 1 to 255 fall back to "ByLayer".
        /// </summary>
        private static string ConvertColor(ACadSharp.Color color){
            if(color.IsByLayer)return "ByLayer";
            if(color.IsByBlock)return "ByBlock";
            if(color.IsTrueColor){uint rgb=(uint)(color.TrueColor&0x00FFFFFF);uint argb=0xFF000000|rgb;return argb.ToString(CultureInfo.InvariantCulture);}
            short idx=color.Index;if(idx>=1&&idx<=255){uint argb=(uint)netDxf.AciColor.FromCadIndex(idx).ToColor().ToArgb();return argb.ToString(CultureInfo.InvariantCulture);}  // 按 ACI 索引转 ARGB
            return "ByLayer";
        }
        /// <summary>
        /// Resolution and any fallback messages are handled by the line type helper.
        /// </summary>
        private string LineTypeName(string name,List<string> issues)=>lineTypes.Resolve(name,issues);
        private string TextStyleName(string name,List<string> issues)
        {
            // A null or empty name gives "Standard" with no issue. The import issues for a style
            // are appended every time the style is referenced, so the same messages can repeat in
            // one list.
            if(string.IsNullOrEmpty(name))return "Standard";if(textStyleIssues.TryGetValue(name,out string[] styleIssues))issues.AddRange(styleIssues);
            global::AlbeDor.Core.Text.LcTextStyle style=_document.TextStyles.FirstOrDefault(item=>item.StyleName.Equals(name,StringComparison.OrdinalIgnoreCase));
            // A match returns the document's own spelling of the name. A missing style is reported
            // and replaced by "Standard".
            if(style!=null)return style.StyleName; issues.Add("文字样式缺少定义，回退 Standard：" + name); return "Standard";
        }
    }
}
