/*
 * LcMesh3d stores a triangle mesh as flat arrays: vertex coordinates in x,y,z triples, indices and
 * normals, plus a Source string. Only Verteics goes through the property-id mechanism with change
 * notifications; Source, Indices and Normals are plain properties. ApplicationMatrix transforms
 * every vertex and writes the result back through Verteics, and Scale relies on it. GetSolid
 * builds a mesh at the requested level of detail, then simplifies and transforms a clone.
 * FromDictionary restores the arrays and seeds the solid's geometry when it is empty.
 */
using System.Collections.Generic;
using AlbeDor.MathLib;
using AlbeDor.Core.Component;
using System.Linq;

namespace AlbeDor.Core.Elements
{
    //参数化实体类
    public class LcMesh3d : LcSolid3d
    {
        //顶点
        public const int PN_Verteics = 100119;
        public string Source { get; set; }
        public int[] Indices { get; set; }
        public double[] Normals { get; set; }
        /// <summary>
        /// Backing field for Verteics; writing it directly skips the change notifications and cache
        /// reset done in SetProp.
        /// </summary>
        public double[] verteics;
        public double[] Verteics
        {
            get => verteics;
            set => SetProps((PN_Verteics, value));
        }

        public LcMesh3d()
        {
            Type = BuiltinElementType.Mesh;
            Solid3d = new MathLib.Solid3d();
        }


        /// <summary>
        /// Unlike SetProp, the own id is checked before the base class is asked.
        /// </summary>
        protected override object GetProp(int propId)
        {
            switch (propId)
            {
                case PN_Verteics:
                    return verteics;
                default:
                    break;
            }

            return base.GetProp(propId);

        }
        /// <summary>
        /// Returns true for every id, including ids neither the base nor this switch handles.
        /// </summary>
        protected override bool SetProp(int propId, object propVal)
        {
            if (base.SetProp(propId, propVal) == false)
            {
                switch (propId)
                {
                    case PN_Verteics:
                        {
                            var old = verteics;
                            OnPropertyChangedBefore(nameof(Verteics), verteics, propVal);
                            // The direct cast throws InvalidCastException for a non-null value
                            // that is not a double array.
                            verteics = (double[])propVal;
                            ResetCache();
                            OnPropertyChangedAfter(nameof(Verteics), old, propVal);
                        }
                        break;
                    default:
                        break;
                }
            }
            return true;
        }
        /// <summary>
        /// Arrays are copied with ToArray, so the clone never shares vertex, index or normal
        /// storage with the source.
        /// </summary>
        public override void Copy(LcElement src)
        {
            base.Copy(src);
            var mesh = src as LcMesh3d;
            Source = mesh?.Source;
            Verteics = mesh?.Verteics?.ToArray();
            Indices = mesh?.Indices?.ToArray();
            Normals = mesh?.Normals?.ToArray();
        }
        /// <summary>
        /// The 2D scale about basePoint is lifted to a 4x4 matrix and applied to the raw vertices
        /// after the base class has scaled.
        /// </summary>
        public override void Scale(Vector2 basePoint, double scaleFactor)
        {
            base.Scale(basePoint, scaleFactor);
            var scaleMat3 = Matrix3.GetScale(scaleFactor, basePoint);
            var mat4 = scaleMat3.ToMatrix4();
            ApplicationMatrix(mat4);
        }
        /// <summary>
        /// The loop reads the array in steps of 3, so its length is expected to be a multiple of 3;
        /// for example, 6 values give two points. The results go into a new array so that the
        /// setter sees a new reference and raises notifications.
        /// </summary>
        public void ApplicationMatrix(Matrix4 mat4)
        {
            var vertics = new double[Verteics.Length];
            for (int i = 0; i < Verteics.Length; i += 3)
            {
                var pnt1 = new Vector3(Verteics[i], Verteics[i + 1], Verteics[i + 2]);
                var newPnt = pnt1.ApplyMatrix4(mat4);
                vertics[i] = newPnt.X;
                vertics[i + 1] = newPnt.Y;
                vertics[i + 2] = newPnt.Z;
            }
            Verteics = vertics;
        }
        public override LcElement Clone()
        {
            var block = new LcMesh3d();
            block.Copy(this);
            return block;
        }
        /// <summary>
        /// CreateMesh runs on the element's own Solid3d, while simplification and transform are
        /// applied to a clone, so the stored geometry is left unchanged. With 30000 indices, Detail
        /// passes 300 to Simplify, Properity passes 3000, and any other level keeps the geometry as
        /// is. Integer division gives 0 for Detail below 100 indices.
        /// </summary>
        public override Solid3d GetSolid(ModelOptions options)
        {
            Solid3d.CreateMesh(options.LOD);
            var solid = Solid3d.Clone();

            var geometry = solid.Geometry;
            var faceCount = geometry.Indics.Length;
            solid.Geometry = options.LOD switch
                {
                    ModelLOD.Detail => geometry.Simplify(faceCount/100,0.01f),
                    ModelLOD.Properity => geometry.Simplify(faceCount/10,0.01f),
                    _ => geometry,
                };

            // The transform is applied only when Transform3d is non-null and not the identity.
            if (Transform3d?.IsIdentity() == false)
                solid.ApplyTransform(Transform3d);

            return solid;
        }
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            dict.Add(nameof(Source), Source);
            dict.Add(nameof(Verteics), Verteics);
            dict.Add(nameof(Indices), Indices);
            dict.Add(nameof(Normals), Normals);
            return dict;
        }
        /// <summary>
        /// Normals may be missing (null-conditional), but Verteics and Indices are read without a
        /// null check.
        /// </summary>
        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            Source = props.GetString(nameof(Source));
            this.Verteics = props.GetDoubleArray<List<double>>(nameof(Verteics)).ToArray();
            this.Indices = props.GetIntArray<List<int>>(nameof(Indices)).ToArray();
            this.Normals = props.GetDoubleArray<List<double>>(nameof(Normals))?.ToArray();
            if (Verteics.Length > 0)
            {
                // Geometry is seeded only when it is missing or has no vertices, and it is given
                // the same array references that the element holds.
                if (Solid3d?.Geometry == null || Solid3d.Geometry.Verteics.Length == 0)
                    Solid3d.Geometry = new GeometryData
                    {
                        Verteics = Verteics,
                        Indics = Indices,
                        Normals = Normals,
                    };
            }
        }
    }
}
