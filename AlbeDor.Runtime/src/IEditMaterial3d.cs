/*
 * Material editing window identified by a settable material UUID string.
 */
using AlbeDor.Core;
using Newtonsoft.Json.Linq;

namespace AlbeDor.Runtime
{
    public interface IEditMaterial3d:IWindow
    {
        string MaterialUuid { get; set; }
    }
}
