/*
 * Evaluates glTF CUBICSPLINE animation samples on top of the Interpolant base; their output holds
 * three values per keyframe: in-tangent, value and out-tangent. Interpolate_ blends two keyframes
 * with cubic Hermite weights and writes into the reused ResultBuffer, and the quaternion subclass
 * runs it and then renormalizes the four components. The remaining sealed classes are plain
 * property holders for Draco decode input and output and for two glTF extension objects.
 */
using AlbeDor.MathLib;

namespace ThreeJs4Net
{
    // Spline Interpolation
    // Specification: https://registry.khronos.org/glTF/specs/2.0/glTF-2.0.html#appendix-c-spline-interpolation
    public class GLTFCubicSplineInterpolant : Interpolant
    {
        public GLTFCubicSplineInterpolant(double[] parameterPositions, double[] sampleValues, int sampleSize, double[] resultBuffer = null) : base(parameterPositions, sampleValues, sampleSize, resultBuffer)
        {
        }

        public override double[] CopySampleValue_(int index)
        {
            // Copies a sample value to the result buffer. See description of glTF
            // CUBICSPLINE values layout in Interpolate_.

            double[] result = ResultBuffer;
            double[] values = SampleValues;
            int stride = this.ValueSize;
            // Skips the keyframe's in-tangent to reach its value; with stride 3 and index 2,
            // offset = 2*3*3 + 3 = 21.
            int offset = index * stride * 3 + stride;

            for (int i = 0; i != stride; i++)
            {
                result[i] = values[offset + i];

            }

            return result;
        }

        public override double[] Interpolate_(int i1, double t0, double t, double t1)
        {
            double[] result = ResultBuffer;
            double[] values = SampleValues;
            int stride = this.ValueSize;

            int stride2 = stride * 2;
            int stride3 = stride * 3;

            double td = t1 - t0;

            // p runs from 0 at t0 to 1 at t1, and the tangents below are multiplied by td because
            // the basis weights work in this normalized range.
            double p = (t - t0) / td;
            double pp = p * p;
            double ppp = pp * p;

            int offset1 = i1 * stride3;
            // This is the start of the previous keyframe's triple, so i1 of 0 would give a
            // negative offset.
            int offset0 = offset1 - stride3;

            // Hermite basis weights; at p = 0.5 they give s0 = 0.5, s1 = 0.125, s2 = 0.5 and s3 =
            // -0.125, so both values contribute half.
            double s2 = -2 * ppp + 3 * pp;
            double s3 = ppp - pp;
            double s0 = 1 - s2;
            double s1 = s3 - pp + p;

            // Layout of keyframe output values for CUBICSPLINE animations:
            //   [ inTangent_1, splineVertex_1, outTangent_1, inTangent_2, splineVertex_2, ... ]
            for (int i = 0; i != stride; i++)
            {
                double p0 = values[offset0 + i + stride]; // splineVertex_k
                double m0 = values[offset0 + i + stride2] * td; // outTangent_k * (t_k+1 - t_k)
                double p1 = values[offset1 + i + stride]; // splineVertex_k+1
                double m1 = values[offset1 + i] * td;     // inTangent_k+1 * (t_k+1 - t_k)

                result[i] = s0 * p0 + s1 * m0 + s2 * p1 + s3 * m1;
            }

            return result;
        }
    }

    public class GLTFCubicSplineQuaternionInterpolant : GLTFCubicSplineInterpolant
    {
        /// <summary>
        /// Scratch quaternion shared by all instances; it is overwritten on every call and carries
        /// nothing from one call to the next.
        /// </summary>
        private static Quaternion _q = new Quaternion(0 ,0 , 0 ,1);

        public GLTFCubicSplineQuaternionInterpolant(double[] parameterPositions, double[] sampleValues, int sampleSize,
            double[] resultBuffer = null) : base(parameterPositions, sampleValues, sampleSize, resultBuffer)
        {
        }

        public override double[] Interpolate_(int i1, double t0, double t, double t1)
        {
            double[] result = base.Interpolate_(i1, t0, t, t1);
            // Cubic blending of quaternion components does not keep unit length, so the first four
            // result entries are normalized in place.
            _q.FromArray(result, 0).Normalize().ToArray(result, 0);
            return result;
        }
    }

    public sealed class GltfDracoAccessorInfo
    {
        public int ComponentType { get; set; }
        public int ItemSize { get; set; }
        public bool Normalized { get; set; }
    }

    public sealed class GltfDracoDecodedAttribute
    {
        public string Semantic { get; set; }
        public int ComponentType { get; set; }
        public int ItemSize { get; set; }
        public bool Normalized { get; set; }
        public byte[] Data { get; set; }
    }

    public sealed class GltfDracoDecodedPrimitive
    {
        public int[] Indices { get; set; }
        public GltfDracoDecodedAttribute[] Attributes { get; set; }
    }

    internal sealed class GltfExtMeshGpuInstancingExtension
    {
        public System.Collections.Generic.Dictionary<string,int> attributes { get; set; }
    }
    internal sealed class GltfExtMeshoptCompressionExtension
    {
        public int buffer { get; set; }
        /// <summary>
        /// Initial values are an offset and length of 0 and a filter of "NONE".
        /// </summary>
        public int byteOffset { get; set; } = 0;
        public int byteLength { get; set; } = 0;
        public int count { get; set; }
        public int byteStride { get; set; }
        public string mode { get; set; }
        public string filter { get; set; } = "NONE";
    }

}
