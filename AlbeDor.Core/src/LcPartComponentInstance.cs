/*
 * Defines part component instances that own an editable property schema, and a vertical rail part
 * whose 2D shapes and 3D solid come from a profile. A new instance starts with an empty parameter
 * set and defaults to the shared part definition. The add and remove methods edit that schema and
 * return the same instance for chaining. The rail caches its shapes in the inherited field under a
 * lock, while its solids are rebuilt on every call.
 */
using AlbeDor.Compatibility;
using AlbeDor.Core.Component;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Xml.Linq;

namespace AlbeDor.Core
{
public class LcPartComponentInstance : DirectComponent
{
   
    public LcPartComponentInstance() : this(LcPartComponentDefinition.Instance)
    {
    }

    public LcPartComponentInstance(LcPartComponentDefinition def) : base(def)
    {
        this.Properties = new LcParameterSet(new ParameterSetDefinition());
        this.Type = BuiltinElementType.DirectComponent;
    }

    public LcPartComponentInstance AddPropDef(ParameterDefinition propDef)
    {
        this.Properties.Definition.Add(propDef);
        return this;
    }
    public LcPartComponentInstance RemovePropDef(string name)
    {
        if (this.Properties.Definition.TryGetValue(name, out var param))
        {
            this.Properties.Definition.Remove(name);
            // Removing only the definition would leave its stored value behind, so the value keyed
            // by the definition's Id is removed too.
            this.Properties.Values.Remove(param.Id);
        }
        return this;
    }
}

public class RailVerticalComponent : LcPartComponentInstance
{
    public Profile2d Profile;
    public double Length;
    public double Bottom;

    public override Curve2dGroupCollection GetShapes()
    {
        var temp = shapes;
        lock (LckShapeObj)
        {
            if (temp == null)
            {
                // The outer loop comes first, then each inner loop as its own group. A profile
                // with two holes yields three groups.
                temp = new Curve2dGroupCollection();
                Curve2dGroup outline = new Curve2dGroup();
                outline.Curve2ds = Profile.Outloop.ToListEx();
                temp.Add(outline);
                if (Profile.Innerloops != null)
                {
                    foreach (var item in Profile.Innerloops)
                    {
                        Curve2dGroup loop = new Curve2dGroup();
                        loop.Curve2ds = item.ToListEx();
                        temp.Add(loop);
                    }
                }
            }
            this.shapes = temp;
        }
        return this.shapes;
    }

    public override Solid3dCollection GetSolids(ModelOptions? options = null)
    {
        Solid3dCollection collection = new Solid3dCollection();
        // The solid is the profile lifted to 3D and extruded along the Z axis by Length.
        var extrude = new Extrude3d(Profile.To3d(), Vector3.ZAxis, Length);
        collection.Add(extrude);
        return collection;
    }
}

}
