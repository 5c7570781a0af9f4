/*
 * Records a Start/Count range with a name, smoothing flag and material index. Clone makes a new
 * group and fills it through Copy, which overwrites every field and returns itself.
 */
namespace AlbeDor.MathLib
{
    public class GeometryGroup
    {
        public string Name { get; set; }
        public bool IsSmooth { get; set; }
        public int Start;
        public int Count;
        public int MaterialIndex;
        
        public GeometryGroup Clone()
        {
            return new GeometryGroup().Copy(this);
        }

        public GeometryGroup Copy(GeometryGroup grp)
        {
            this.Name = grp.Name;
            this.IsSmooth = grp.IsSmooth;
            this.Start = grp.Start;
            this.Count = grp.Count;
            this.MaterialIndex = grp.MaterialIndex;
            return this;
        }
    }
}
