/*
 * Wraps a push/pull solid that is rebuilt from the last push/pull step and a list of faces. The
 * LastStep and PPFaces setters go through SetProps to SetProp, which raises before and after
 * notifications and clears the cache. UpdateSolid passes the step's action, work surface and
 * length, the element Matrix and the faces to PushPull3d.SetSize, then clears the solid's face
 * model and resets its origin. Copy and Clone duplicate the step and the faces, and the bounding
 * box is gathered from the outer loops of the solid's surface profiles.
 */
using AlbeDor.MathLib;
using AlbeDor.Core.Component;
using System.Linq;

namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// One push/pull operation, holding the action, the surface it acts on and the distance.
    /// </summary>
    public class PushPullStep
    {
        public PushPull3d.PushPullAction Action;
        public PlanarSurface3d WorkSurface;
        public double Length;

        public PushPullStep Clone()
        {
            // Shallow copy: the clone shares the same WorkSurface instance.
            return new PushPullStep{ Action = Action, WorkSurface = WorkSurface, Length = Length};
        }
    }
    //参数化实体类
    public class LcPushPull3d : LcSolid3d
    {
        public const int PN_Step = 10111;
        public const int PN_PPFaces = 10112;
        public const int PN_SurFaces = 10113;

        /// <summary>
        /// Bound to the document and to this owner in SetProp whenever it is assigned.
        /// </summary>
        LcList<PushPullSurface3d> _ppFaces = null;

        PushPullStep _lastStep;
        /// <summary>
        /// Null unless Solid3d is a PushPull3d; the parameterless constructor always assigns one.
        /// </summary>
        public AlbeDor.MathLib.PushPull3d PushPull3d { get => Solid3d as AlbeDor.MathLib.PushPull3d; }
        public LcList<PushPullSurface3d> PPFaces
        {
            get => _ppFaces;
            set => SetProps((PN_PPFaces, value));
        }
        public PushPullStep LastStep
        {
            get => _lastStep;
            set => SetProps((PN_Step, value));
        }
        /// <summary>
        /// The step constructor chains here, so Type and the solid exist before the LastStep setter
        /// runs.
        /// </summary>
        public LcPushPull3d()
        {
            Type = BuiltinElementType.PushPull;
            Solid3d = new MathLib.PushPull3d();
        }

        public LcPushPull3d(PushPullStep step)
         : this()
        {
            LastStep = step;
        }

        /// <summary>
        /// Always returns true, whatever the id.
        /// </summary>
        protected override bool SetProp(int propId, object propVal)
        {
            // The local cases run only when the base class did not handle the id.
            if (base.SetProp(propId, propVal) == false)
            {
                switch (propId)
                {
                    case PN_Step:
                        {
                            var old = LastStep;
                            OnPropertyChangedBefore(nameof(LastStep), LastStep, propVal);
                            _lastStep = (PushPullStep)propVal;
                            ResetCache();
                            OnPropertyChangedAfter(nameof(LastStep), old, propVal);
                        }
                        break;
                    case PN_PPFaces:
                        {
                            var old = PPFaces;
                            OnPropertyChangedBefore(nameof(PPFaces), PPFaces, propVal);
                            _ppFaces = (LcList<PushPullSurface3d>)propVal;
                            // Binding the list lets later edits to its faces be traced back to
                            // this element; LastStep gets no such binding.
                            _ppFaces?.Set(GetDocument, nameof(PPFaces), this);
                            ResetCache();
                            OnPropertyChangedAfter(nameof(PPFaces), old, propVal);
                        }
                        break;

                    default:
                        break;
                }
            }

            return true;
        }

        protected override object GetProp(int propId)
        {
            // Base properties win; the local ids are read only when the base returns null.
            var vobj = base.GetProp(propId);
            if (vobj == null)
            {
                switch (propId)
                {
                    case PN_Step:
                        vobj = LastStep;
                        break;
                    case PN_PPFaces:
                        vobj = PPFaces;
                        break;

                    default:
                        break;
                }
            }

            return vobj;
        }
        public override Solid3d UpdateSolid()
        {
            base.UpdateSolid();

           // A null step gives the None action, so the solid can still be built from the faces
           // alone.
           var action = LastStep == null ? PushPull3d.PushPullAction.None : LastStep.Action;

                // With no step, the action is None and the length is 0, so SetSize still runs
                // using only the faces and matrix.
                PushPull3d.SetSize(action, LastStep?.WorkSurface,LastStep?.Length ?? 0,Matrix, PPFaces?.ToArray());

            //更新各个Face的平面
            PushPull3d.topoFaceModel = null;
             //更新origin
             PushPull3d.Origin.Set(0,0,0);
            // Returns the same PushPull3d instance that is held in Solid3d.
            return PushPull3d;
        }
        public override void Copy(LcElement src)
        {
            base.Copy(src);
            // src must be an LcPushPull3d; any other type makes pp null and the next line throws.
            var pp = src as LcPushPull3d;
            PPFaces = pp.PPFaces?.Clone();
            // The step clone is shallow, so the copy shares the source's WorkSurface.
            LastStep = pp.LastStep?.Clone();
        }
        public override Box2 GetBoundingBox()
        {
            // The box starts at the origin and is replaced by the first profile box, so the
            // origin box is only returned when there are no profiles.
            var box3 = new Box3(new Vector3(0,0,0), new Vector3(0, 0, 0));
            bool hasBox = false;
            // Null if Solid3d is not a PushPull3d, which the constructors never allow.
            var pushPull3d = Solid3d as PushPull3d;
            // With no surfaces, the degenerate origin box is returned.
            if (pushPull3d.Surfaces == null)
                return box3.ToBox2();
            foreach (var surface in pushPull3d.Surfaces)
            {
                foreach (var profile in surface.Profiles)
                {
                    // Only the outer loop of each profile is measured; inner loops lie within it
                    // and are skipped.
                    var profileBox = Curve3d.GetBox(profile.OuterLoop);
                    if (hasBox)
                        box3.Union(profileBox);
                    else
                    {
                        box3 = profileBox;
                        hasBox = true;
                    }
                }
            }
            // For example, profile boxes of (0,0,0)-(1,1,0) and (2,0,0)-(3,1,0) combine into
            // (0,0,0)-(3,1,0) before the result is turned into a 2D box.
            return box3.ToBox2();
        }
        public override LcElement Clone()
        {
            // Built empty and filled by Copy, so the clone gets cloned faces and a cloned step.
            var block = new LcPushPull3d();
            block.Copy(this);
            return block;
        }
    }
}
