/*
 * Event data listing parameter definitions that were added, removed or updated. IsChanged is true
 * when at least one of the three lists is non-empty.
 */
using System;
using System.Collections.Generic;

namespace AlbeDor.Core
{
    public class ParameterChangedArgs : EventArgs
    {
        public List<ParameterDefinition> Adds { get; set; } = new List<ParameterDefinition>();
        public List<ParameterDefinition> Removes { get; set; } = new List<ParameterDefinition>();
        public List<ParameterDefinition> Updates { get; set; } = new List<ParameterDefinition>();

        public bool IsChanged => Adds.Count > 0 || Removes.Count > 0 || Updates.Count > 0;
    }
}
