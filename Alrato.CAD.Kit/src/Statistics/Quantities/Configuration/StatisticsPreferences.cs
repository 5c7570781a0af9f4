/*
 * Holds the label settings that StatisticsFiles serialises as JSON. These are the three templates,
 * layer, text style, text height and digit counts, each with a default for fresh instances.
 */
using System.Runtime.Serialization;
using Alrato.CAD.Kit.Statistics.Quantities.Calculation;
using Alrato.CAD.Kit.Statistics.Quantities.Models;

namespace Alrato.CAD.Kit.Statistics.Quantities.Configuration;

/// <summary>
/// The data contract serializer skips initialisers, so members absent from the JSON load as null or
/// zero and then fail validation.
/// </summary>
[DataContract]
internal sealed class StatisticsPreferences
{
    [DataMember] public string LengthTemplate { get; set; } =
        QuantityTemplate.Default(QuantityKind.Length);
    [DataMember] public string AreaTemplate { get; set; } =
        QuantityTemplate.Default(QuantityKind.Area);
    [DataMember] public string BlockTemplate { get; set; } =
        QuantityTemplate.Default(QuantityKind.Blocks);
    [DataMember] public string Layer { get; set; } = "";
    [DataMember] public string TextStyle { get; set; } = "";
    [DataMember] public double Height { get; set; } = 3;
    [DataMember] public int LengthDigits { get; set; } = 3;
    [DataMember] public int AreaDigits { get; set; } = 2;
}
