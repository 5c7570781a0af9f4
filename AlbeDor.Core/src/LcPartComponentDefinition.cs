/*
 * Supplies part component definitions in two ways: one lazily built shared definition, and one
 * cached definition per distinct parameter value. Both kinds carry the same name, identifier and
 * category. The cached ones also take the parameter's Major value and get a system-sourced 3D
 * solid provider as well as the 2D shape provider. The cache compares parameters only by Major, so
 * parameters with equal Major share one definition.
 */
using AlbeDor.Core.Component;
using System;
using System.Collections.Concurrent;
using System.Text.Json.Serialization;

namespace AlbeDor.Core
{
public sealed class LcPartComponentDefinition : LcComponentDefinition
{
    static LcPartComponentDefinition? _instance = null;
    static readonly object lckObj = new object();
    static ConcurrentDictionary<PartComParams, LcPartComponentDefinition> Defs = new ConcurrentDictionary<PartComParams, LcPartComponentDefinition>();

    public static LcPartComponentDefinition Instance
    {
        get
        {
            // The lock makes concurrent first reads build and publish a single shared instance.
            lock (lckObj)
            {
                if(_instance == null)
                {
                   _instance = new LcPartComponentDefinition(){ Name = "PartCom",
                    DisplayName = "零件", Uuid = "8615141E-B556-426D-9CFB-793C5992C1E7",
                    Category = new LcCategory(){Name = "PartCom", DisplayName = "零件", Uuid = "34688FF0-0B3D-4E16-8E3A-8A221CB53FD2"}
                   };
                    _instance.Shape2dProviders.Add(new Shape2dProviderSource(){SourceType = GeometrySouceType.System});
                }
            }
            return _instance;
        }
    }

    public static LcPartComponentDefinition GetDef(PartComParams param)
    {
        // GetOrAdd returns the stored definition for an equal parameter. Under contention the
        // factory may run more than once, but only one result is kept.
        return Defs.GetOrAdd(param, p =>
        {
            LcPartComponentDefinition def = new LcPartComponentDefinition()
            { Name = "PartCom", DisplayName = "零件", Uuid = "8615141E-B556-426D-9CFB-793C5992C1E7",
                Category = new LcCategory(){Name = "PartCom", DisplayName = "零件", Uuid = "34688FF0-0B3D-4E16-8E3A-8A221CB53FD2"},
                Major = p.Major,
                Shape2dProviders = { new Shape2dProviderSource(){SourceType = GeometrySouceType.System} },
                Solid3dProviders = { new Solid3dProviderSource(){SourceType = GeometrySouceType.System} }
            };
            return def;
        });
    }
}

public struct PartComParams
{
    public string Major;

    /// <summary>
    /// Hash and equality both use only Major, which keeps them consistent for use as a dictionary
    /// key.
    /// </summary>
    public override int GetHashCode()
    {
        return Major.GetHashCode();
    }

    public override bool Equals(object? obj)
    {
        PartComParams param = (PartComParams)obj;
        return param.Major == this.Major;
    }

    public static bool operator ==(PartComParams a, PartComParams b)
    {
        return a.Equals(b);
    }

    public static bool operator !=(PartComParams a, PartComParams b)
    {
        return !a.Equals(b);
    }
}
}
