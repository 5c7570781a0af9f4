/*
 * Frame definition window extended with a building and a list of levels.
 */
using AlbeDor.Core;
using System.Collections.Generic;

namespace AlbeDor.Runtime
{
    public interface IBuildFrameWindow:IFrameDefWindow, IWindow
    {
        LcBuilding LcBuilding { get; set; }
        List<LcLevel> LcLevels { get; set; }
    }
}
