using AlbeDor.Core.Elements;
using System;
using System.Collections.Generic;

namespace AlbeDor.Core
{
    /// <summary>
    /// 实体参数化模型：the parameter model of one kind of solid (extrude, loft, revolve, blend,
    /// swept blend). Execute evaluates its expressions and writes the results to the solid.
    /// </summary>
    public abstract class ParamSolid : IConvertDictionary
    {
        /// <summary>
        /// Evaluates the parameters into the solid; errors are collected in the list. Returns
        /// whether the solid changed. The base has no parameters of its own.
        /// </summary>
        public virtual bool Execute(ParamExecutor executor, LcSolid3d lcSolid, List<string> errors)
        {
            return false;
        }

        /// <summary>Runs Execute and throws with all collected errors, if any.</summary>
        public bool Execute(ParamExecutor executor, LcSolid3d lcSolid)
        {
            var errors = new List<string>();
            var changed = Execute(executor, lcSolid, errors);
            if (errors.Count > 0)
                throw new InvalidOperationException(string.Join(Environment.NewLine, errors));
            return changed;
        }

        public abstract bool Equals(ParamSolid other);

        public abstract ParamSolid Clone();

        public virtual ParamSolid Copy(ParamSolid src)
        {
            return this;
        }

        public virtual Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            return dict ?? new Dictionary<string, PropertyObject>();
        }

        public virtual void FromDictionary(Dictionary<string, PropertyObject> props)
        {
        }
    }

    /// <summary>
    /// 放样融合的参数化模型; a swept blend has no parameters of its own yet.
    /// </summary>
    public class ParamSweptBlend : ParamSolid
    {
        public override bool Equals(ParamSolid other) => other is ParamSweptBlend;

        public override ParamSolid Clone() => new ParamSweptBlend().Copy(this);
    }

    /// <summary>
    /// Property numbers of element values the drive graph writes (the elements' own PN_ ids:
    /// LcLevel elevation, LcBlend3d depth).
    /// </summary>
    public enum LcElementProp
    {
        Elevation = 10102,
        Depth = 10112,
    }

    /// <summary>Dirty markers set on a drive constraint component.</summary>
    public enum DriveDirtyFlag
    {
        RepairDiagnostics,
    }
}
