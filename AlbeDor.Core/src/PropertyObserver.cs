using System;

namespace AlbeDor.Core
{
    /// <summary>
    /// One row of the property panel for an element type: its name and category, the editor kind,
    /// and how to read, write and list choices for the value of an element.
    /// </summary>
    public class PropertyObserver
    {
        /// <summary>Property number (PN_ id) the row edits, when it edits one.</summary>
        public int PropNumber { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string CategoryName { get; set; }
        public string CategoryDisplayName { get; set; }
        public PropertyType PropType { get; set; }
        /// <summary>Reads the value shown for the element.</summary>
        public Func<LcElement, object> Getter { get; set; }
        /// <summary>Writes an edited value to the element.</summary>
        public Action<LcElement, object> Setter { get; set; }
        /// <summary>The choices offered for the element (select/list editors).</summary>
        public Func<LcElement, object> Source { get; set; }
    }
}
