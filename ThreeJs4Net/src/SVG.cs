/*
 * Pairs a list of shape paths with an XML node as public fields.
 */
using System.Xml;
using AlbeDor.MathLib;

namespace ThreeJs4Net
{
    public class SVG
    {
        public ListEx<ShapePath> paths;
        public XmlNode xml;
    }
}
