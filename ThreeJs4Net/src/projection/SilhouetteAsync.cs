/*
 * Runs silhouette generation on a thread-pool task and reports the outcome through callbacks. The
 * index and position arrays are wrapped in a BufferGeometry, and recognised option keys configure
 * a SilhouetteGenerator. The result of Generate is reduced to plain objects holding position and
 * index arrays, which are passed to onComplete. GenerateSilhouette returns at once, callbacks run
 * on the pool thread, and exceptions raised inside the task go to onError.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ThreeJs4Net.projection
{
    public class SilhouetteAsync
    {
        // options is a Dictionary<string, object> of generator settings.
        // onProgress: Action<double> corresponding to (progress) => void
        // onComplete: Action<object> corresponding to (result) => void
        // onError: Action<Exception> corresponding to (error) => void
        public static void GenerateSilhouette(
            int[] index,
            float[] position,
            Dictionary<string, object> options,
            Action<double> onProgress,
            Action<object> onComplete,
            Action<Exception> onError)
        {
            Task.Run(() =>
            {
                try
                {
                    var geom = new BufferGeometry();
                    // Each index item holds one value and each position holds three, one vertex
                    // per xyz triple.
                    geom.setIndex(new BufferAttribute(index, 1, false), false);
                    geom.setAttribute("position", new BufferAttribute(position, 3, false), false);

                    var generator = new SilhouetteGenerator();

                    // Absent keys leave the generator's defaults. Values go through Convert and
                    // Enum.Parse, so a value that cannot convert throws and reaches onError.
                    if (options.TryGetValue("doubleSided", out var dsVal))
                        generator.DoubleSided = Convert.ToBoolean(dsVal);

                    if (options.TryGetValue("output", out var outVal))
                        generator.Output = (SilhouetteOutput)Enum.Parse(typeof(SilhouetteOutput), outVal.ToString());

                    if (options.TryGetValue("intScalar", out var intVal))
                        generator.IntScalar = Convert.ToInt64(intVal);

                    if (options.TryGetValue("sortTriangles", out var sortVal))
                        generator.SortTriangles = Convert.ToBoolean(sortVal);

                    var result = generator.Generate(geom); // [visible, hidden]

                    object packedResult = null;
                    // A two-element array is packed as a pair in the same order, and a single
                    // geometry is packed alone; any other result passes null to onComplete.
                    if (result is object[] arr && arr.Length == 2)
                    {
                        packedResult = new object[]
                        {
                            ExtractGeometryData(arr[0] as BufferGeometry),
                            ExtractGeometryData(arr[1] as BufferGeometry)
                        };
                    }
                    else if (result is BufferGeometry single)
                    {
                        packedResult = ExtractGeometryData(single);
                    }

                    // onComplete runs inside the try, so an exception it throws is also routed to
                    // onError.
                    onComplete?.Invoke(packedResult);
                }
                catch (Exception ex)
                {
                    onError?.Invoke(ex);
                }
            });
        }

        /// <summary>
        /// Returns an anonymous object with positions and indices members; indices is null for a
        /// geometry without an index.
        /// </summary>
        private static object ExtractGeometryData(BufferGeometry geom)
        {
            var posAttr = geom.attributes["position"];
            var idxAttr = geom.index;

            return new
            {
                positions = posAttr?.array,
                indices = idxAttr?.array
            };
        }
    }
}
