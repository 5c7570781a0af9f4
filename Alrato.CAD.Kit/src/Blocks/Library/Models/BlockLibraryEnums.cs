namespace Alrato.CAD.Kit.Blocks.Library.Models;

/// <summary>In the order of the window's scope list; every scope but the first searches subfolders.</summary>
public enum BlockLibrarySearchScope { CurrentDirectory, CurrentTree, AllLibraries }
