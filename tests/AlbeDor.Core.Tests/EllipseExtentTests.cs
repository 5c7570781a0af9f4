using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using Xunit;

namespace AlbeDor.Core.Tests
{
    public class EllipseExtentTests
    {
        static EllipseExtentTests()
        {
            if (!LcDocument.ElementTypes.Contains(BuiltinElementType.Line))
                LcDocument.RegistElementTypes(BuiltinElementType.All);
        }

        [Fact]
        public void Full_ellipse_added_as_the_ellipse_command_does_spans_both_axes()
        {
            var doc = LcDocument.CreateByTemplate();
            LcEllipse ellipse;
            using (var tr = doc.StartTransaction())
            {
                ellipse = doc.ModelSpace.AddEllipse(new Vector2(1000, 2000), 0, 1000, 500);
                tr.Commit();
            }

            var box = ellipse.BoundingBox;

            Assert.Equal(0, box.Min.X, 6);
            Assert.Equal(2000, box.Max.X, 6);
            Assert.InRange(box.Min.Y, 1500, 1525);
            Assert.InRange(box.Max.Y, 2475, 2500);
        }
    }
}
