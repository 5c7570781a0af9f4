/*
 * Builds the surface of a cable tray from a GmCable profile in one of two modes. A straight run
 * sweeps the profile along dir for length; a reducing piece joins a profile at fromPoint to a
 * second profile at toPoint, both placed using faceNormal. The constructors register the tray in
 * gm.geometry.faces. generate picks the mode by whether path1 is set, gets a start ring and an end
 * ring, stitches side quads between them and optionally caps either end. It stores both rings for
 * getTwoFacePoints, and close sets the cap flags and returns the tray for chaining.
 */
using AlbeDor.MathLib;
using System;
using ThreeJs4Net;

namespace ThreeJs4Net
{
    public class GmCableTray : GmFace
    {
        /// <summary>
        /// Cap switches read by generate; the caps index ring points 0 to 7, so they need a profile
        /// of at least eight points, such as the GmCable outline.
        /// </summary>
        public bool fromFace = false;
        public bool toFace = false;
        /// <summary>
        /// path is the profile in both modes; path1 is set by the reducing constructor and is what
        /// generate tests to choose the mode.
        /// </summary>
        public GmCable path;
        public GmCable path1;
        public Vector3 dir;
        public Vector3 faceNormal;
        public double length;
        public Vector3 fromPoint;
        public Vector3 toPoint;
        /// <summary>
        /// Rings from the latest generate call; they stay null until generate has run.
        /// </summary>
        public ListEx<Vector3> fromFacePoints;
        public ListEx<Vector3> toFacePoints;
        /// <summary>
        /// 矩形构造特殊构造函数，用于继承
        /// </summary>
        /// <param name="gm"></param>
        /// <param name="id"></param>
        public GmCableTray(GeometryMaker gm, string id)
        {
            this.gm = gm;
            this.id = id;
            this.gm.geometry.faces.Add(this);
        }
        public GmCableTray(GeometryMaker gm, string id, GmCable path, Vector3 dir, double length)
        {
            this.gm = gm;
            this.id = id;
            this.path = path;
            this.dir = dir;
            this.length = length;
            this.gm.geometry.faces.Add(this);
        }
        public GmCableTray(GeometryMaker gm, string id, GmCable fromCable, GmCable toCable, Vector3 fromPoint, Vector3 toPoint, Vector3 faceNormal)
        {
            this.gm = gm;
            this.id = id;
            this.path = fromCable;
            this.path1 = toCable;
            this.faceNormal = faceNormal;
            this.fromPoint = fromPoint;
            this.toPoint = toPoint;
            this.gm.geometry.faces.Add(this);
        }
        /// <summary>
        /// Each profile is turned into points by its own toPoints, then moved by a matrix built
        /// from faceNormal and its own point. When the two point counts differ, both outputs stay
        /// empty and generate adds no side quads.
        /// </summary>
        private void generateReducing(out ListEx<Vector3> points, out ListEx<Vector3> exPoints)
        {
            points = new ListEx<Vector3>();
            exPoints = new ListEx<Vector3>();
            var fpoints = path.toPoints();
            var tpoints = path1.toPoints();

            if (fpoints.Count == tpoints.Count)
            {
                var normal = faceNormal;

                //道路线向量矩阵
                var fmatrix = this.gm.util.getMatrix(normal, fromPoint);
                var tmatrix = this.gm.util.getMatrix(normal, toPoint);

                fpoints.ForEach(c => { c.ApplyMatrix4(fmatrix); });
                tpoints.ForEach(c => { c.ApplyMatrix4(tmatrix); });
                // Reversing both rings together keeps equal indices paired while flipping the
                // walking direction.
                if (sideTurned)
                {
                    fpoints.Reverse(); tpoints.Reverse();
                }
                points = fpoints;
                exPoints = tpoints;
            }
        }

        /// <summary>
        /// For a straight run, the end ring is a copy of the start ring shifted by dir times
        /// length; for example, dir (0,0,1) with length 500 moves every profile point 500 along Z.
        /// The offset is built from a copy, so dir is untouched, and it is added before
        /// applyTransform.
        /// </summary>
        private void generateCableTray(out ListEx<Vector3> points, out ListEx<Vector3> exPoints)
        {
            points = new ListEx<Vector3>();
            exPoints = new ListEx<Vector3>();
            var ppoints = path.toPoints();
            if (sideTurned)
            {
                ppoints.Reverse();
            }
            var ofs = new Vector3().Copy(dir).MulScalar(length);

            ListEx<Vector3> tpoints = new ListEx<Vector3>();
            ppoints.ForEach(p =>
            {
                // Each point is cloned before the shift, so the start ring keeps its own vectors.
                tpoints.Add(p.Clone().Add(ofs));
            });

            applyTransform(ppoints);
            applyTransform(tpoints);
            points = ppoints;
            exPoints = tpoints;
        }

        /// <summary>
        /// 
        /// 4------------3
        /// |            |
        /// |            |
        /// |            |
        /// 0------------2
        /// </summary>
        /// <param name="setting"></param>
        /// <returns></returns>
        public override GmAttribute generate(GmSetting setting = null)
        {
            ListEx<Vector3> parr0, parr1;

            // Both helpers return rings of matching length and order, which the loop below relies
            // on when it pairs index i of one ring with index i of the other.
            if (path1 != null)
            {
                generateReducing(out parr0, out parr1);
            }
            else
            {
                generateCableTray(out parr0, out parr1);
            }


            GmAttribute attribute = new GmAttribute();

            // One side quad per profile edge, with the last point wrapping back to index 0. When
            // path.isClosed is false, the break skips the closing edge, so an eight-point outline
            // yields seven quads.
            for (int i = 0; i < parr0.Length; i++)
            {
                var a0 = parr0[i];
                var a1 = i + 1 >= parr0.Length ? parr0[0] : parr0[i + 1];

                var b0 = parr1[i];
                var b1 = i + 1 >= parr1.Length ? parr1[0] : parr1[i + 1];
                if (!path.isClosed && i == parr0.Length - 1)
                {
                    break;
                }


                // Reducing pieces use the reversed winding 2,1,0 / 3,2,0 and straight runs the
                // forward 0,1,2 / 0,2,3, for the same point order a0, b0, b1, a1.
                if (path1 != null)
                {
                    attribute.addIndics(2, 1, 0, 3, 2, 0);
                }
                else
                {
                    attribute.addIndics(0, 1, 2, 0, 2, 3);
                }
                attribute.addPoints(a0, b0, b1, a1);
                // The edge along the run is drawn for every quad. The start ring outline is added
                // once at i = 0, and the end ring outline at the last index, which is reached only
                // when the break above does not fire.
                attribute.addLinePoints(a0, b0);
                if (i == 0)
                {
                    attribute.addLinePoints(parr0.ToArray());
                }
                if (i == parr0.Length - 1)
                {
                    attribute.addLinePoints(parr1.ToArray());
                }
            }
            // The start cap splits the profile into three quads (0,1,2,7), (7,2,3,6) and
            // (6,3,4,5). For either GmCable order without sideTurned these are one wall, the floor
            // and the other wall. With the clockwise numbers width 100, height 50, thick 2 before
            // transform, (0,1,2,7) is (98,50), (100,50), (100,0), (98,2), the right wall.
            if (fromFace)
            {
                if (path1 != null)
                {
                    attribute.addIndics(2, 1, 0, 3, 2, 0);
                    attribute.addPoints(parr0[0], parr0[1], parr0[2], parr0[7]);

                    attribute.addIndics(2, 1, 0, 3, 2, 0);
                    attribute.addPoints(parr0[7], parr0[2], parr0[3], parr0[6]);
                    attribute.addIndics(2, 1, 0, 3, 2, 0);
                    attribute.addPoints(parr0[6], parr0[3], parr0[4], parr0[5]);
                }
                else
                {
                    attribute.addIndics(0, 1, 2, 0, 2, 3);
                    attribute.addPoints(parr0[0], parr0[1], parr0[2], parr0[7]);

                    attribute.addIndics(0, 1, 2, 0, 2, 3);
                    attribute.addPoints(parr0[7], parr0[2], parr0[3], parr0[6]);
                    attribute.addIndics(0, 1, 2, 0, 2, 3);
                    attribute.addPoints(parr0[6], parr0[3], parr0[4], parr0[5]);
                }

            }
            // The end cap uses the same three quads with the winding opposite to the start cap in
            // each mode, so the two caps face opposite ways.
            if (toFace)
            {
                if (path1 != null)
                {

                    attribute.addIndics(0, 1, 2, 0, 2, 3);
                    attribute.addPoints(parr1[0], parr1[1], parr1[2], parr1[7]);

                    attribute.addIndics(0, 1, 2, 0, 2, 3);
                    attribute.addPoints(parr1[7], parr1[2], parr1[3], parr1[6]);
                    attribute.addIndics(0, 1, 2, 0, 2, 3);
                    attribute.addPoints(parr1[6], parr1[3], parr1[4], parr1[5]);
                }
                else
                {
                    attribute.addIndics(2, 1, 0, 3, 2, 0);
                    attribute.addPoints(parr1[0], parr1[1], parr1[2], parr1[7]);

                    attribute.addIndics(2, 1, 0, 3, 2, 0);
                    attribute.addPoints(parr1[7], parr1[2], parr1[3], parr1[6]);
                    attribute.addIndics(2, 1, 0, 3, 2, 0);
                    attribute.addPoints(parr1[6], parr1[3], parr1[4], parr1[5]);
                }

            }

            // Kept so getTwoFacePoints can hand the rings on after generate; a later generate
            // replaces them.
            this.fromFacePoints = parr0;
            this.toFacePoints = parr1;

            return attribute;
        }

        public GmCableTray close(bool from, bool to)
        {
            this.fromFace = from;
            this.toFace = to;
            return this;
        }

        /// <summary>
        /// Returns the rings stored by the last generate, so generate must run first. When a matrix
        /// is given, ApplyMatrix4 is called on every stored point, and the lists returned are the
        /// stored ones, not copies.
        /// </summary>
        public Tuple<ListEx<Vector3>, ListEx<Vector3>> getTwoFacePoints(Matrix4 matrix = null)
        {

            if (matrix != null)
            {
                this.fromFacePoints.ForEach(c => { c.ApplyMatrix4(matrix); });
                this.toFacePoints.ForEach(c => { c.ApplyMatrix4(matrix); });
            }
            return new Tuple<ListEx<Vector3>, ListEx<Vector3>>(this.fromFacePoints, this.toFacePoints);
        }
    }
}
