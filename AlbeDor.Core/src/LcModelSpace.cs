/*
 * Gives a model space an element collection and a document, and defines a drawing object that
 * carries a Major string.
 */
using AlbeDor.MathLib;
using System.Collections.Generic;

namespace AlbeDor.Core {
    public class LcModelSpace : ElementSpace {
        public LcModelSpace() {
            Elements = new ElementCollection();
        }
        /// <summary>
        /// Calls the parameterless constructor first, so Elements exists before the document is
        /// set.
        /// </summary>
        public LcModelSpace(LcDocument document) : this() {
            Document = document;
        }
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null) {
            dict = base.ToDictionary(dict);
            return dict;
        }
    }
    public class LcModelDrawing : LcObject {
        public string Major { get; set; }
        public LcModelDrawing() { }
    }
}
