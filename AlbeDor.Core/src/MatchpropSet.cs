/*
 * Seven independent flags, one for each entity property named by its fields.
 */
namespace AlbeDor.Core
{
    public class MatchpropSet
    {
        public bool LineType;
        public bool LineTypeScale;
        public bool LineWeight;
        public bool Color;
        public bool PlotStyleName;
        public bool Transparency;
        public bool Layer;

    }
}
