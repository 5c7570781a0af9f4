/*
 * Fills a drawing with random polylines as a load test. ExecCreate calls StartCreating, then keeps
 * prompting through a PointInputer until the input is cancelled or its option text parses as a
 * number, and finally calls EndCreating. A numeric answer is truncated to an int and passed to
 * Test, which builds that many LcPolyLine elements through RandomElements and inserts them all
 * into model space in one InsertElements call. Each polyline is a chain of Line2d segments, where
 * every segment starts at the previous segment's end point.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Core.Text;
using AlbeDor.Drawing;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;

namespace AlbeDor.Drawing.Actions
{
    public class TsetCreateAction : ElementAction
    {
        public Vector2 PrePoint { get; set; }
        private Vector2 firstPoint { get; set; }
        private Vector2 secondPoint { get; set; }

        private PointInputer inputer { get; set; }
        private List<Curve2d> Segments { get; set; }
        // 使用静态常量数组定义支持的方法
        private static readonly LcCreateMethod[] CreateMethods =
        {
            new LcCreateMethod
            {
                Name = "MLeader",
                Description = "创建引线标注",
                Steps =
                [
                    new LcCreateStep
                    {
                        Name = "Step0",
                        Options = "输入创建多少元素",
                    },
                ],
            },
        };

        private Vector2 StartPoint;
        private Vector2 EndPoint;
        private LcTextStyle textStyle;
        private TextEditAction textEditAction;
        public LcMText mText = null;

        private string _gripName;
        private Vector2 _position;
        private LcLine _line;
        List<Vector2> points;

        private bool abandon;

        public TsetCreateAction()
        {
        }

        public TsetCreateAction(IDocumentEditor docEditor) : base(docEditor)
        {
            commandCtrl.WriteInfo("命令：Line");
        }
        /// <summary>
        /// Spread of the random start points: a start coordinate is the random factor times 500000,
        /// shifted down by 250000.
        /// </summary>
        static double posScope = 500000;
        /// <summary>
        /// Maximum per-axis step between consecutive polyline vertices, scaled by the random
        /// factor.
        /// </summary>
        static double lenScope = 50;

        /// <summary>
        /// 执行创建operate
        /// </summary>
        /// <param name="args"></param>
        public async void ExecCreate(string[] args = null)
        {
            StartCreating();
            inputer = new PointInputer(docEditor);
            LcCreateMethod curMethod = CreateMethods[0];
            while (true)
            {
                var createOperate = curMethod.Steps[0];
                var res = await inputer.Execute(createOperate.Options);
                // A null result or a cancelled result ends the loop without inserting anything.
                if (res == null || res.IsCancelled)
                    break;
                // Input that is not numeric, or has no option text, falls through and the same
                // prompt is shown again. A numeric answer such as "3.9" is truncated to 3, and
                // zero or a negative count adds no polylines.
                if ((res.Option!=null)&& double.TryParse(res.Option,out double res1))
                {
                    Test(docRt.Document, (int)res1);
                    break;
                }

            };
            EndCreating();
        }

        public override void Cancel()
        {
            base.Cancel();
            commandCtrl.DeletePrompt();
        }

        public static void Test(LcDocument doc, int count)
        {
            List<LcElement> elements = new List<LcElement>();
            RandomElements(elements, count);
            doc.ModelSpace.InsertElements(elements);
        }

        private static void RandomElements(List<LcElement> elements, int elementCount, double meshFlag = 1, double blockRefFlag = 0)
        {
            for (int i = 0; i < elementCount; i++)
            {
                LcPolyLine polyLine = new LcPolyLine();
                polyLine.Color = "0xFFFFFF"; // 测试颜色;
                // The segment count is the random factor times 20, truncated, plus 2; a factor of
                // 0.37 gives 7 + 2 = 9 segments.
                int segmentCount = (int)(MathEx.Random() * 20) + 2;
                var startPoint = RandomStart();
                for (int j = 0; j < segmentCount; j++)
                {
                    var endPoint = RandomEnd(startPoint);
                    polyLine.Curve2ds.Add(new Line2d(startPoint, endPoint));
                    // Moving the start forward makes the segments join end to start into one
                    // continuous chain.
                    startPoint = endPoint;
                }
                elements.Add(polyLine);
            }
        }

        static Vector2 RandomStart()
        {
            // A factor of 0.5 gives 0, and a factor of 0.1 gives 50000 - 250000 = -200000.
            double x = MathEx.Random() * posScope - posScope / 2;
            double y = MathEx.Random() * posScope - posScope / 2;
            return new Vector2(x, y);
        }
        static Vector2 RandomEnd(Vector2 start)
        {
            // Both offsets are added to the start, so a factor of 0.2 moves that axis by 10.
            double dx = MathEx.Random() * lenScope;
            double dy = MathEx.Random() * lenScope;
            return new Vector2(start.X + dx, start.Y + dy);
        }
    }
}
