/*
 * Auto-apply limits, one constant per PropertyEntityKind member; every one is 10 except
 * ShouBianLine, which is 1.
 */
namespace SoldaTor.CAD.Kit.Features.PropertyPalette
{
    public static class PropertyAutoApplyLimits
    {
        public const int Panel = 10;

        public const int DivisionLine = 10;

        public const int Opening = 10;

        public const int Boundary = 10;

        public const int SteelMember = 10;

        public const int AxisLine = 10;

        public const int OverlapLine = 10;

        public const int ShouBianLine = 1;
    }
}
