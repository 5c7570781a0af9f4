/*
 * Holds the outcome of one 2D alignment solve: the kind of move, the full transform with its
 * translation, pivot and rotation parts, the two references it was solved from, and any
 * diagnostics. All values are fixed at construction.
 */
using System.Collections.Generic;
using AlbeDor.MathLib;

namespace AlbeDor.Core.Align
{
    public sealed class AlignOperation2d
    {
        public AlignOperationMode2d Mode { get; }

        public Matrix3 Transform { get; }

        public Vector2 Translation { get; }

        public Vector2 Pivot { get; }

        public double RotationAngle { get; }

        public AlignGeometry2d Reference { get; }

        public AlignGeometry2d Target { get; }

        /// <summary>
        /// The solver sets this to the length of the translation part, or to NaN when the solve
        /// failed.
        /// </summary>
        public double Residual { get; }

        /// <summary>
        /// None marks a failed solve, and in every other case it matches Mode. This matters because
        /// a failed result still reports Mode as MoveWhole.
        /// </summary>
        public AlignOperationCapability2d RequiredCapabilities { get; }

        public IReadOnlyList<AlignDiagnostic> Diagnostics { get; }

        public AlignOperation2d(AlignOperationMode2d mode,
            Matrix3 transform,
            Vector2 translation,
            Vector2 pivot,
            double rotationAngle,
            AlignGeometry2d reference,
            AlignGeometry2d target,
            double residual,
            AlignOperationCapability2d requiredCapabilities,
            IReadOnlyList<AlignDiagnostic> diagnostics)
        {
            Mode = mode;
            Transform = transform;
            Translation = translation;
            Pivot = pivot;
            RotationAngle = rotationAngle;
            Reference = reference;
            Target = target;
            Residual = residual;
            RequiredCapabilities = requiredCapabilities;
            Diagnostics = diagnostics;
        }
    }
}
