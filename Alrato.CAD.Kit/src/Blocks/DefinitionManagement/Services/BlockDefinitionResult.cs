/*
 * Bundles AutoCAD object ids, two counts and a changed flag into one immutable value.
 */
using Autodesk.AutoCAD.DatabaseServices;
using System.Collections.Generic;

namespace Alrato.CAD.Kit.Blocks.DefinitionManagement.Services;

/// <summary>
/// Record equality compares CreatedDefinitionIds with the list object's own Equals, which for
/// List&lt;T&gt; means by reference.
/// </summary>
public sealed record BlockDefinitionResult(
    IReadOnlyList<ObjectId> CreatedDefinitionIds,
    ObjectId ReferenceId,
    int RenamedDefinitions,
    int DeletedSourceObjects,
    bool Changed);
