namespace AlbeDor.MathLib
{
    //偏移裁剪后的折线
    public record ClipRegion(Polyline2d Region, bool IsOpposite = false);
}
