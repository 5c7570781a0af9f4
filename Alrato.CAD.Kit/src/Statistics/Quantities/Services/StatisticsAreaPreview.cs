/*
 * Holds a quantity record together with the boundary curves shown for it. The preview owns those
 * curves, so Dispose releases them all and callers should not dispose them separately.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Alrato.CAD.Kit.Statistics.Quantities.Models;

namespace Alrato.CAD.Kit.Statistics.Quantities.Services
{
    internal sealed class StatisticsAreaPreview : IDisposable
    {
        internal QuantityRecord Record { get; }
        internal IReadOnlyList<Curve> Boundaries { get; }
        internal StatisticsAreaPreview(QuantityRecord record, IReadOnlyList<Curve> boundaries)
        {
            Record = record;
            Boundaries = boundaries;
        }
        public void Dispose()
        {
            foreach (Curve curve in Boundaries) curve.Dispose();
        }
    }
}
