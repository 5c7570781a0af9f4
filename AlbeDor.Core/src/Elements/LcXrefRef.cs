/*
 * An external reference placed through the inherited matrix, with base point, scale and rotation
 * exposed as values decomposed from that matrix. Writing any one of them reads the other two from
 * the current matrix and rebuilds the whole matrix in EvalMatrix. The Xref serves as the
 * container; bounding boxes depend on its type: drawing-file types use the container's elements,
 * while bitmaps use the image's pixel rectangle transformed by the matrix. Serialization stores
 * the xref by name and resolves it through Document.Xrefs on load, and CollectAllRelatedElement
 * flattens nested references into transformed clones.
 */
using System.Collections.Generic;
using System.Linq;

using System.Drawing;

using AlbeDor.MathLib;

using System.Text.Json.Serialization;
using System;

namespace AlbeDor.Core.Elements {
    public class LcXrefRef : LcContainerRef {
        public const int PN_BasePoint = 10200;
        public const int PN_ScaleFactor =10201;
        public const int PN_Rotation = 10202;

        /// <summary>
        /// No backing fields: each getter decomposes the current Matrix on every read.
        /// </summary>
        public Vector2 BasePoint {
            get => Matrix.GetTranslateVector();
            set => SetProps((PN_BasePoint, value));
        }
        public Vector2 ScaleFactor {
            get => Matrix.GetScaleVector();
            set => SetProps((PN_ScaleFactor, value));
        }
        public double Rotation {
            get => Matrix.GetAngle();
            set => SetProps((PN_Rotation, value));
        }

        public LcXrefRef() {
            Type = BuiltinElementType.XrefRef;
        }
        /// <summary>
        /// Setting Xref goes through the base Container setter, which subscribes to its events; the
        /// reference also takes the xref's name and becomes its parent.
        /// </summary>
        public LcXrefRef(LcXref xref):this() {
            Xref = xref;
            Name = xref.Name;
            xref.Parent = this;
        }

        [JsonIgnore]
        public LcXref Xref {
            get =>  Container as LcXref; 
            set => Container = value; 
        }

        public void EvalMatrix() {
            EvalMatrix(BasePoint, ScaleFactor, Rotation);
        }

        /// <summary>
        /// Scale is applied first, then rotation about the local origin, then translation. Example:
        /// basePoint (10,0), scale (2,2), rotation π/2 maps local (1,0) to (2,0), then (0,2), then
        /// (10,2).
        /// </summary>
        public void EvalMatrix(Vector2 basePoint, Vector2 scaleFactor, double rotation) {
            var rotateM = Matrix3.RotateInRadian(rotation);
            var scaleM = Matrix3.GetScale(scaleFactor);
            Matrix = Matrix3.GetTranslate(basePoint) * rotateM *  scaleM;
        }
        /// <summary>
        /// Base ids are tried first. For each of the three ids the Before event carries the value
        /// read from the current matrix, and the After event carries the value read back from the
        /// rebuilt matrix rather than propVal. EvalMatrix assigns through the Matrix setter, so a
        /// Matrix change event also fires between them.
        /// </summary>
        protected override bool SetProp(int propId, object propVal) {
            if (base.SetProp(propId, propVal)) {
                return true;
            }
            switch (propId) {
                case PN_BasePoint: {
                        var basePoint = propVal as Vector2;
                        OnPropertyChangedBefore(nameof(BasePoint), BasePoint, propVal);
                        var oldval = BasePoint;
                        EvalMatrix(basePoint, ScaleFactor, Rotation);
                        OnPropertyChangedAfter(nameof(BasePoint), oldval, BasePoint);
                        break;
                    }
                case PN_ScaleFactor: {
                        var scaleFactor = propVal as Vector2;
                        OnPropertyChangedBefore(nameof(ScaleFactor), ScaleFactor, propVal);
                        var oldval = ScaleFactor;
                        EvalMatrix(BasePoint, scaleFactor, Rotation);
                        OnPropertyChangedAfter(nameof(ScaleFactor), oldval, ScaleFactor);
                        break;
                    }
                case PN_Rotation: {
                        var rotation = (double)(propVal);
                        OnPropertyChangedBefore(nameof(Rotation), Rotation, propVal);
                        var oldval = Rotation;
                        EvalMatrix(BasePoint, ScaleFactor, rotation);
                        OnPropertyChangedAfter(nameof(Rotation), oldval, Rotation);
                        break;
                    }
                default:
                    return false;
            }
            // Reached only for the three ids handled here.
            ResetBoundingBox();
            return true;
        }
        protected override object GetProp(int propId) {
            var val = base.GetProp(propId);
            if(val != null) {
                return val;
            }
            switch (propId) {
                case PN_BasePoint:
                    return BasePoint;
                case PN_ScaleFactor:
                    return ScaleFactor;
                case PN_Rotation:
                    return Rotation;
                default:
                    return null;
            }
        }

        public override LcElement Clone() {
            LcXrefRef xrefRef = new LcXrefRef();
            xrefRef.Copy(this);
            return xrefRef;
        }

        /// <summary>
        /// Empty when there is no xref or it is not Resolved. MainFile and DwgFile types use the
        /// container's elements; a BitMap maps the four corners of a width-by-height rectangle at
        /// the local origin through Matrix; any other type gives Empty.
        /// </summary>
        public override Box2 GetBoundingBox() {
            if(Xref == null) {
                return Box2.Empty;
            }
            if(Xref.xrefStatus!= XrefStatus.Resolved) {
                return Box2.Empty;
            }
			if (Xref.xrefType == XrefType.MainFile || Xref.xrefType == XrefType.DwgFile) {
				return base.GetBoundingBox();
			}
            else if(Xref.xrefType == XrefType.BitMap) {
                Box2 bbox = Box2.Empty;
                Bitmap image = Xref.xrefBitMap;
                Box2 imageBox = new Box2(new Vector2(), image.Width, image.Height);
                Matrix3 matrix = Matrix;
                bbox.ExpandByPoint(matrix.MultiplyPoint(imageBox.LeftBottom));
                bbox.ExpandByPoint(matrix.MultiplyPoint(imageBox.RightBottom));
                bbox.ExpandByPoint(matrix.MultiplyPoint(imageBox.RightTop));
                bbox.ExpandByPoint(matrix.MultiplyPoint(imageBox.LeftTop));
                return bbox;
            }
            return Box2.Empty;
		}

        /// <summary>
        /// Unlike the parameterless overload, the resolve status is not checked here, and the
        /// caller's matrix is applied after this reference's own.
        /// </summary>
        public override Box2 GetBoundingBox(Matrix3 matrix) {
            if (Xref == null) {
                return Box2.Empty;
            }
            if (Xref.xrefType == XrefType.MainFile || Xref.xrefType == XrefType.DwgFile) {
                return base.GetBoundingBox(matrix);
            }
            else if (Xref.xrefType == XrefType.BitMap) {
                Box2 bbox = Box2.Empty;
                Bitmap image = Xref.xrefBitMap;
                Box2 imageBox = new Box2(new Vector2(), image.Width, image.Height);
                Matrix3 matrixFinal = matrix * Matrix;
                bbox.ExpandByPoint(matrixFinal.MultiplyPoint(imageBox.LeftBottom));
                bbox.ExpandByPoint(matrixFinal.MultiplyPoint(imageBox.RightBottom));
                bbox.ExpandByPoint(matrixFinal.MultiplyPoint(imageBox.RightTop));
                bbox.ExpandByPoint(matrixFinal.MultiplyPoint(imageBox.LeftTop));
                return bbox;
            }
            return Box2.Empty;
        }

        /// <summary>
        /// Assigns the same LcXref instance, so the copy and the source share one container.
        /// </summary>
        public override void Copy(LcElement src) {
            base.Copy(src);
            LcXrefRef xrefRef = (LcXrefRef)src;
            Xref = xrefRef.Xref;
        }

        /// <summary>
        /// Flattens nested xrefs into world-space copies. A nested xref reference is expanded using
        /// its own matrix, then the outer one.
        /// </summary>
        public static List<LcElement> CollectAllRelatedElement(LcXrefRef xrefRef) {
            // A nested reference is expanded recursively, and its results then get this
            // reference's matrix applied after their own; other elements are cloned before being
            // transformed, so the xref's elements stay unchanged. Example: a nested translation
            // (5,0) inside an outer translation (10,0) moves a point at (1,0) to (16,0).
            List<LcElement> elements = new List<LcElement>();
            foreach (var ele in xrefRef.Xref.Elements) {
                if (ele is LcXrefRef) {
                    var childElements = CollectAllRelatedElement(ele as LcXrefRef);
                    foreach (var child in childElements) {
                        child.ApplyMatrix(xrefRef.Matrix);
                    }
                    elements.AddRange(childElements);
                }
                else {
                    var newElement = ele.Clone();
                    newElement.ApplyMatrix(xrefRef.Matrix);
                    elements.Add(newElement);
                }
            }
            return elements;
        }

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null) {
            dict = base.ToDictionary(dict);
            // Only the name is stored; FromDictionary looks it up in Document.Xrefs, so the xref
            // must already be registered there under that name when this reference is read.
            dict.Add("XrefName", Xref.Name);
            return dict;
        }
        public override void FromDictionary(Dictionary<string, PropertyObject> props) {
            base.FromDictionary(props);
            string xrefName = props.GetString("XrefName");
            Xref = Document.Xrefs[xrefName];
        }
    }
}
