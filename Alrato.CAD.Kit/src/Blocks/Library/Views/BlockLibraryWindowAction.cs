namespace Alrato.CAD.Kit.Blocks.Library.Views;

/// <summary>What the library window was closed for; Close is the default.</summary>
internal enum BlockLibraryWindowAction { Close, Import, ReadBlocks, OpenReadOnly }
