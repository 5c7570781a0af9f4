using AcDb = Autodesk.AutoCAD.DatabaseServices;

namespace Alrato.CAD.Kit.Blocks.AppearanceNormalization.Services;

public sealed partial class BlockAppearanceNormalizationService
{
    /// <summary>
    /// Opens a planned member only while it is still the member the preview bound: live, owned by
    /// the same definition, on the same layer with the same colour, and still eligible.
    /// </summary>
    private static AcDb.Entity OpenVerifiedEntity(
        AcDb.Database database,
        AcDb.Transaction transaction,
        BlockAppearanceEntityBinding binding,
        AcDb.OpenMode mode)
    {
        if (!IsLiveId(database, binding.Id) ||
            transaction.GetObject(binding.Id, AcDb.OpenMode.ForRead) is not AcDb.Entity entity ||
            entity.OwnerId != binding.DefinitionId ||
            entity.LayerId != binding.LayerId ||
            GetEntityRejection(entity, transaction) is not null)
            throw StalePreview();
        using (var color = entity.Color)
            if (ReadColor(color) != binding.Color) throw StalePreview();
        if (mode == AcDb.OpenMode.ForWrite) entity.UpgradeOpen();
        return entity;
    }
}
