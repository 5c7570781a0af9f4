using System.Linq;
using AlbeDor.MathLib;
using ThreeJs4Net;
using Xunit;

namespace ThreeJs4Net.Tests
{
    public class LineTypeAndLoopTests
    {
        // A 20-long line with the 10-long pattern "dash 4, gap 6": the pattern is centred, so dashes
        // run 0-2, 8-12 and 18-20, whatever the line width.
        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        public void DashedLineOfWholePatternsDrawsEveryDash(double lineWidth)
        {
            var canvas = new LcCanvasGlobal();
            var paint = new LcPaint
            {
                Color = new Color(0xFFFFFF),
                IsStroke = true,
                LineWidth = lineWidth,
                LineType = new RenderLineType { Name = "DASHED", Length = 10, DrawCommands = new double[] { 4, -6 } },
            };

            canvas.DrawCurve(paint, new Line2d(new Vector2(0, 0), new Vector2(20, 0)));

            var dashes = canvas.GetRenderObjs().Values.SelectMany(l => l).OfType<LightLine>()
                .Select(l => (l.geometry.Position[0], l.geometry.Position[l.geometry.PositionLength - 3])).ToList();
            Assert.Equal(new[] { (0.0, 2.0), (8.0, 12.0), (18.0, 20.0) }, dashes);
        }

        [Fact]
        public void RectangleDividedByAnglesStaysOnItsOutline()
        {
            var rect = new GmRect(null, "r", 0, 0, 4, 2, false);

            var points = rect.GetPointsByDivCount(16);

            Assert.All(points.Values, p =>
            {
                Assert.InRange(p.X, -1e-9, 4 + 1e-9);
                Assert.InRange(p.Y, -1e-9, 2 + 1e-9);
            });
        }

        [Fact]
        public void MergingAnEdgeGeometryWithoutIndexKeepsItsPositions()
        {
            var geo = new BufferGeometry();
            geo.setAttribute("position", new Float32BufferAttribute(new double[] { 0, 0, 0, 1, 0, 0 }, 3));

            var merged = GmEdge.merge(new[] { geo });

            Assert.Equal(new double[] { 0, 0, 0, 1, 0, 0 }, merged.attributes["position"].array);
            Assert.Null(merged.index);
        }

        [Fact]
        public void MergingAGeometryWithoutIndexKeepsItsPositions()
        {
            var geo = new BufferGeometry();
            geo.setAttribute("position", new Float32BufferAttribute(new double[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 }, 3));
            geo.setAttribute("normal", new Float32BufferAttribute(new double[] { 0, 0, 1, 0, 0, 1, 0, 0, 1 }, 3));

            var merged = GmUtility.mergeGeometry(geo);

            Assert.Equal(new double[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 }, merged.attributes["position"].array);
            Assert.Null(merged.index);
        }

        private sealed class RenderObj : IRenderObject
        {
            public long Id { get; set; }
            public Box2 BoundingBox { get; set; }
            public bool IsSelected => false;
            public IRenderObject ContainerRef { get; set; }
            public RenderByBlockEnum ByBlockState { get; set; }
        }

        // A ByBlock element in a block whose reference gives no colour or opacity keeps its own items.
        [Fact]
        public void ByBlockElementWithNothingToRecolourKeepsItsItems()
        {
            var blkQueue = new StreamRenderQueue();
            var blk = new LcCanvas2d();
            blk.SetFillRenderQueue(blkQueue);
            blk.DrawLine(LcPaint.Default, new Vector2(0, 0), new Vector2(10, 0));
            blk.CommitLocalDraw(null, new RenderObj { Id = 2, ByBlockState = RenderByBlockEnum.ByBlockColor });

            var canvas = new LcCanvas2d
            {
                DrawBlockCmd = id => blkQueue,
                GetContainerRefInfo = (IRenderObject c, out bool isXref, out bool isRecursive, out long parentId) =>
                {
                    isXref = false; isRecursive = false; parentId = 0;
                },
                GetBlockRenderParams = (o, parent) => new ByBlockRenderParams(),
            };

            Assert.Null(Record.Exception(() => canvas.DrawContainerRef(1, new RenderObj { Id = 1 }, null, null, null)));
        }

        [Fact]
        public void SamePenAndBitmapGetTheCachedMaterial()
        {
            var paint = new LcPaint { Color = new Color(0xFFFFFF) };
            using (var bmp = new System.Drawing.Bitmap(2, 2))
            {
                Assert.Same(paint.GetMaterial(bmp), paint.GetMaterial(bmp));
            }
        }

        [Fact]
        public void HemisphereGeneratedTwiceKeepsItsDirection()
        {
            var gm = new GeometryMaker().newGeometry();
            var dome = new GmHemiSphere(gm, "h", 0, 0, 0, 0, 1, 0, 1);

            var first = dome.generate().position.ToArray();

            Assert.Equal(first, dome.generate().position.ToArray());
        }

        [Fact]
        public void HemisphereAwayFromTheOriginStaysOnItsSphere()
        {
            var gm = new GeometryMaker().newGeometry();
            var dome = new GmHemiSphere(gm, "h", 0, 5, 3, 0, 0, 1, 2);

            var position = dome.generate().position;

            for (int i = 0; i < position.Count; i += 3)
                Assert.Equal(2, new Vector3(position[i], position[i + 1] - 5, position[i + 2] - 3).Length(), 6);
        }

        // A square section swept along a quarter arc of radius 1000 that ends heading +Z, then along
        // a line turning to +X: the joint is mitred, so no wall is pulled in to the path's corner
        // point (1000, 0, 0).
        [Fact]
        public void LoftOfAnArcTurningIntoALineKeepsItsWallsOffTheCorner()
        {
            var gm = new GeometryMaker().newGeometry();
            var path = new GmPath();
            path.curves = new ListEx<GmCurve>
            {
                new GmArc3(new Vector3(0, 0, 0), new Vector3(0, 0, -1000), new Vector3(1000, 0, 0), 1000, System.Math.PI / 2, 0, true),
                new GmLine(new Vector3(1000, 0, 0), new Vector3(3000, 0, 0)),
            };
            var loft = new GmLoft3(gm, "l", new GmRect(null, "r", -50, -50, 50, 50, false), path);

            var position = loft.generate().position;

            for (int i = 0; i < position.Count; i += 3)
                Assert.True(new Vector2(position[i] - 1000, position[i + 2]).Length() >= 50 - 1e-6);
        }

        [Fact]
        public void OffsettingACloneLeavesTheOriginalLoop()
        {
            var rect = new GmRect(null, "r", 0, 0, 4, 2, false);
            rect.offset(1, 0);

            rect.clone().offset(5, 0);

            Assert.Equal(1, rect.toPoints()[0].X, 9);
        }

        [Fact]
        public void PackedMatrixUnpacksToTheSameMatrix()
        {
            var matrix = new Matrix3().Set(1, 2, 3, 4, 5, 6, 0, 0, 1);

            var unpacked = LcCanvas2d.PackMatrix3ToArr(LcCanvas2d.PackMatrix3ToArr(matrix));

            Assert.Equal(matrix.Elements, unpacked.Elements);
        }
    }
}
