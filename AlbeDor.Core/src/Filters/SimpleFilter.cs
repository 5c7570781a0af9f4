/*
 * Finds the groups with a given name in one element space, scanning its elements in order and
 * returning each match cast to the requested type.
 */
using AlbeDor.Core.Elements;
using System.Collections.Generic;

namespace AlbeDor.Core.Filters
{
  public class SimpleFilter
  {
    public ElementSpace Container { get; private set; }

    public SimpleFilter(ElementSpace container) => this.Container = container;

    public List<T> GetGroup<T>(string name) where T : LcElement
    {
      List<T> objList = new List<T>();
      foreach (LcElement element in this.Container.Elements)
      {
        // The name comparison is exact and case-sensitive.
        if (element.Type == BuiltinElementType.Group && (element as LcGroup).Name == name)
          objList.Add((T) element);
      }
      return objList;
    }
  }
}
