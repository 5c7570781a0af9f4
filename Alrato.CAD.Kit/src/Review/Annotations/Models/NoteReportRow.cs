/*
 * Immutable record carrying one numbered note's report data plus optional screenshot bytes.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

using Alrato.CAD.Kit;

namespace Alrato.CAD.Kit.Review.Annotations.Models;

/// <summary>
/// Screenshot and Attachments may be null.
/// </summary>
public sealed record NoteReportRow(int Number, string Type, string Text, string Layout, string Handle, byte[]? Screenshot, NoteAttachment[]? Attachments);
