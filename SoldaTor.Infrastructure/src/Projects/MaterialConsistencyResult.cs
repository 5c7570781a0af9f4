/*
 * Defines a three-way consistency status and a set of flags naming material usage fields. The
 * flags combine with OR, so Profile | Thickness is 1 + 32 = 33 and All is 127.
 */
using System;

namespace SoldaTor.Infrastructure.Projects
{
    public enum MaterialConsistencyStatus
    {
        Consistent = 0,
        Different = 1,
        Unrecognized = 2
    }

    [Flags]
    public enum MaterialUsageFields
    {
        None = 0,
        Profile = 1 << 0,
        EffectiveWidth = 1 << 1,
        RawMaterialWidth = 1 << 2,
        ExpandWidth = 1 << 3,
        RebarDiameter = 1 << 4,
        Thickness = 1 << 5,
        Remark = 1 << 6,
        All = Profile | EffectiveWidth | RawMaterialWidth
              | ExpandWidth | RebarDiameter | Thickness | Remark
    }
}
