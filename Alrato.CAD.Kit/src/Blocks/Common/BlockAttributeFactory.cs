/*
 * Builds an AttributeReference from a block's AttributeDefinition under the given block transform.
 * If any setup step throws, the half-built reference is disposed before the exception is rethrown,
 * so the caller only ever receives a finished object it then owns.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Alrato.CAD.Kit.Blocks.Common;

/// <summary>用定义属性创建的引用不属于任何未提交的数据库，必须立即取得明确所有权。</summary>
internal static class BlockAttributeFactory
{
    internal static AttributeReference Create(AttributeDefinition definition, Matrix3d blockTransform)
    {
        AttributeReference reference = new();
        try
        {
            reference.SetAttributeFromBlock(definition, blockTransform);
            reference.Tag = definition.Tag;
            // Multiline-text definitions keep what SetAttributeFromBlock produced. Single-line
            // ones get the definition position mapped through the block transform, plus the
            // definition's default text.
            if (!definition.IsMTextAttributeDefinition)
            {
                reference.Position = definition.Position.TransformBy(blockTransform);
                reference.TextString = definition.TextString;
            }
            return reference;
        }
        catch
        {
            reference.Dispose();
            throw;
        }
    }
}
