/*
 * Provides save and load entry points for an LcDocument, plus event-argument and graph holder
 * types, and a bulk-element benchmark. Save, SaveCom and LoadCom pick the target path and hand the
 * work to SaveManager or LoadManager. The test region builds a million random polylines in
 * parallel and then inserts them into model space in a single call.
 */
using System;
using System.Collections.Generic;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;

namespace AlbeDor.Core
{
    public sealed class DocumentSavedArgs : EventArgs
    {
        public string FilePath { get; set; }
        public LcDocument Document { get; set; }
        public DateTime EndTime { get; set; }
        public bool Success { get; set; }
        /// <summary>
        /// Only the path, success flag and end time are set here, so Document stays null until a
        /// caller assigns it.
        /// </summary>
        public DocumentSavedArgs(string filePath,  bool success, DateTime endTime)
        {
            FilePath = filePath;
            Success = success;
            EndTime = endTime;
        }
    }
    public sealed class DocumentSavingArgs : EventArgs
    {
        public string FilePath { get; set; }
        public DateTime StartTime { get; set; }
        public LcDocument Document { get; set; }
        public DocumentSavingArgs(string filePath, DateTime time)
        {
            FilePath = filePath;
            StartTime = time;
        }
    }
    public class XrefGraph
    {
        public string RootilePath { get; set; }
        public XrefInfo[] RootXrefs { get; set; }
        public Dictionary<string, XrefInfo[]> DrawingXrefs = new Dictionary<string, XrefInfo[]>();
    }
    public class ComponentInfo
    {
    }
    public class ComponentGraph
    {
    }
    public static class DocumentUtils
    {
        public const string ZipDrawingName = "drawing.json";
        /// <summary>
        /// A non-null asFilePath replaces doc.FilePath, and an empty string also counts as an
        /// override because only null is checked.
        /// </summary>
        public static void Save(this LcDocument doc, string asFilePath = null,bool asBlock = false)
        {
            DateTime st = DateTime.Now;
            string filePath = doc.FilePath;
            if (asFilePath != null) filePath = asFilePath;
            SaveManager.Save(doc, filePath, true);
        }
        /// <summary>
        /// The path is chosen the same way as in Save.
        /// </summary>
        public static void SaveCom(LcDocument doc, string asFilePath = null)
        {
            DateTime st = DateTime.Now;
            string filePath = doc.FilePath;
            if (asFilePath != null) filePath = asFilePath;
            SaveManager.SaveCom(doc, filePath);
        }
        public static void LoadCom(LcDocument doc,string filePath)
        {
            DateTime st = DateTime.Now;
            LoadManager.LoadCom(doc, filePath);
        }
        /// <summary>
        /// Returns null for any path, so callers must handle a null graph.
        /// </summary>
        public static XrefGraph LoadXrefGraph(string filePath)
        {
            return null;
        }
        public static ComponentGraph LoadComponentGraph(string filePath)
        {
            return null;
        }

        #region 大量图元测试
        static double posScope = 50000;
        static double lenScope = 50;
        public static void Test(LcDocument doc)
        {
            int elementCount = 1000000;

            DateTime st1 = DateTime.Now;
            LcElement[] elements = new LcElement[elementCount];
            RandomElements(elements, elementCount);

            // Change events are turned off for the bulk insert and turned back on afterwards.
            doc.IsFireChangedEvent = false;
            doc.ModelSpace.InsertElements(elements);
            doc.IsFireChangedEvent = true;
            // The elapsed time covers both generating the elements and inserting them.
            double seconds = (DateTime.Now - st1).TotalSeconds;
        }
        static void RandomElements(LcElement[] elements, int elementCount, double meshFlag = 1, double blockRefFlag = 0)
        {
            // Each iteration writes only its own index, so no two threads write the same slot of
            // elements.
            System.Threading.Tasks.Parallel.For(0, elements.Length, (idx, state) => {
                LcPolyLine pl = new LcPolyLine();
                pl.Color = "0xFFFFFF";
                // Truncation plus 2 sets the segment count, for example a random value of 0.37
                // gives 7.4, then 7, then 9 segments.
                int count = (int)(MathEx.Random() * 20) + 2;

                Vector2 preEnd = RandomStart();
                for (int i = 0; i < count; i++)
                {
                    // Each segment starts where the previous one ended, so the polyline is one
                    // connected chain.
                    Vector2 end = RandomEnd(preEnd);
                    Line2d crv = new Line2d(preEnd, end);
                    pl.Curve2ds.Add(crv);
                    preEnd = end;
                }
                elements[idx] = pl;
            });
        }
        static Vector2 RandomStart()
        {
            // A random value of 0.5 gives 0.5*50000-25000 = 0, the centre of the range.
            double x = (MathEx.Random() * posScope) - posScope / 2;
            double y = (MathEx.Random() * posScope) - posScope / 2;
            return new Vector2(x, y);
        }
        static Vector2 RandomEnd(Vector2 start)
        {
            // The offsets are random values scaled by lenScope (50), added to the start point's X
            // and Y.
            double dx = MathEx.Random() * lenScope;
            double dy = MathEx.Random() * lenScope;
            return new Vector2(start.X + dx, start.Y + dy);
        }
        #endregion
    }
}
