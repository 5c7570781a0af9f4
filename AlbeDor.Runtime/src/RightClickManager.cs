/*
 * Static map from a right-click display label to its function identifier, currently holding one
 * entry.
 */
using System.Collections.Generic;

namespace AlbeDor.Runtime
{
    public class RightClickManager
    {        
        public RightClickManager() { }
        public static Dictionary<string, string> functions = new Dictionary<string, string> { 
            { "浮动", "Float" }
        };
    }
}
