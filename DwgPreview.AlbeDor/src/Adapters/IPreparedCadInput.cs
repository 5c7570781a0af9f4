namespace DwgPreview.AlbeDor.Adapters;

/// <summary>
/// A drawing already read off the UI thread; BuildModel converts it to the AlbeDor model on the
/// owning STA thread.
/// </summary>
internal interface IPreparedCadInput
{
    CadEngineType EngineType { get; }
    CadParseResult BuildModel(ProbeReport report);
}
