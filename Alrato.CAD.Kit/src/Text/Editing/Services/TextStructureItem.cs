/*
 * Holds one drawing entity's ObjectId with its structure kind, its conversion, mask and
 * justification options, its expected text, two string lists, a plane and bounds.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Alrato.CAD.Kit.Text.Editing.Models;

namespace Alrato.CAD.Kit.Text.Editing.Services;

/// <summary>
/// Record equality compares every member by value, except the two lists, which compare by
/// reference, so equal contents in separate list instances still count as unequal.
/// </summary>
internal sealed record TextStructureItem(
    ObjectId Id,
    TextStructureKind Kind,
    TextConversionOptions Conversion,
    TextMaskOptions Mask,
    TextJustificationOptions Justification,
    string Expected,
    IReadOnlyList<string> Created,
    IReadOnlyList<string> NewStyles,
    TextPlane Plane,
    TextRectangle Bounds);
