using Autodesk.AutoCAD.DatabaseServices;
using Alrato.CAD.Kit.Dimensions.Chain.Models;

namespace Alrato.CAD.Kit.Dimensions.Chain.Services;

/// <summary>读取后的可测尺寸状态，用于预演后判断尺寸或覆盖文字是否变化。</summary>
internal sealed partial record DimensionChainCadSnapshot(ObjectId Id, ObjectId OwnerId, ObjectId StyleId,
    DimensionChainInput Input, double? Rotation, double Elevation,
    ChainPropertySnapshot Style, ChainPropertySnapshot TextStyle,
    ChainPropertySnapshot Appearance, ChainPropertySnapshot Presentation);
