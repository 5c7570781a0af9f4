/*
 * Asynchronous operations that statistics code calls on quantity records, each accepting a
 * cancellation token. Loading, recomputing, summarizing, preparing and selecting take a read-only
 * list of records; capture and reference picking do not. PlaceAsync receives only a long
 * preparation id besides the token, so it works from that number alone.
 */
using Alrato.CAD.Kit.Statistics.Quantities.Models;

namespace Alrato.CAD.Kit.Statistics.Quantities.Interaction;

internal interface IStatisticsBackend
{
    Task<StatisticsResources> LoadAsync( IReadOnlyList<QuantityRecord> records, CancellationToken token );

    Task<QuantityRecord> CaptureAsync( StatisticsCapture capture, CancellationToken token );

    Task<StatisticsReference> PickReferenceAsync( CancellationToken token );

    Task<IReadOnlyList<QuantityRecord>> RecomputeAsync( IReadOnlyList<QuantityRecord> records, CancellationToken token );

    Task<StatisticsTotals> SummarizeAsync( IReadOnlyList<QuantityRecord> records, CancellationToken token );

    Task<StatisticsPreparation> PrepareAsync( IReadOnlyList<QuantityRecord> records, StatisticsLabelOptions options, bool summary, CancellationToken token );

    Task<StatisticsCommit> PlaceAsync( long preparationId, CancellationToken token );

    Task SelectAsync( IReadOnlyList<QuantityRecord> records, CancellationToken token );
}
