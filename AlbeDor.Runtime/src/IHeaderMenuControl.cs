/*
 * Header menu control that raises a parameterless RightClick event.
 */
using System;

namespace AlbeDor.Runtime
{
    public interface IHeaderMenuControl
    {
        event Action RightClick;
    }
}
