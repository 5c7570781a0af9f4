/*
 * Per-element render record: it holds the element's data pieces and totals obtained by summing
 * each piece's counts. CalcVertexCount and CalcIndexCount must be called again after Datas
 * changes.
 */
using AlbeDor.MathLib;
using System.Collections.Generic;

namespace ThreeJs4Net
{
    public class RenderRecord
    {
        public IRenderObject Element;
        public bool TempFlag;
        public List<RenderData11> Datas = new List<RenderData11>();
        public int VertexCount, IndexCount;

        /// <summary>
        /// IndexCount is left untouched, so CalcIndexCount is needed after refilling.
        /// </summary>
        public void Reset()
        {
            TempFlag = false;
            VertexCount = 0;
            Datas.Clear();
        }

        public void CalcVertexCount()
        {
            int vertexCount = 0;
            foreach (var item in Datas)
            {
                vertexCount += item.GetVertexCount();
            }
            VertexCount = vertexCount;
        }
        public void CalcIndexCount()
        {
            int indexCount = 0;
            foreach (var item in Datas)
            {
                indexCount += item.GetIndexCount();
            }
            IndexCount = indexCount;
        }
    }
}
