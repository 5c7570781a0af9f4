/*
 * An inputer with a public Point, a private line and empty temporary and auxiliary drawing hooks;
 * its protected constructor means only derived types can create it.
 */
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using ThreeJs4Net;

namespace AlbeDor.Drawing
{
    public class LineEndPointInputer : Inputer
    {
        public Vector2 Point;
        Line2d _line;
        protected LineEndPointInputer(IDocumentEditor docEditor):base(docEditor)
        {
        }

        /// <summary>
        /// 绘制临时数据
        /// </summary>
        /// <param name="canvs"></param>
        public void DrawTemp(LcCanvas2d canvs)
        {
        }

        /// <summary>
        /// 绘制辅助数据
        /// </summary>
        /// <param name="canvs"></param>
        public void DrawAux(LcCanvas2d canvs)
        {
        }

    }
}
