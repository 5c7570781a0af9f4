// Stand-in for the AutoCAD .NET API (not the real library), namespace Autodesk.AutoCAD.EditorInput:
// jigs (drag previews). There is no mouse: each sample takes one answer from the command line, as the point
// or distance the user would click, and the jig draws once into a world draw that shows nothing.
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum SamplerStatus
    {
        OK = 0,
        NoChange = 1,
        Cancel = 2,
    }

    [Flags]
    public enum UserInputControls
    {
        Accept3dCoordinates = 128,
        AcceptMouseUpAsPoint = 256,
        AnyBlankTerminatesInput = 512,
        DoNotEchoCancelForCtrlC = 4,
        DoNotUpdateLastPoint = 8,
        GovernedByOrthoMode = 1,
        GovernedByUCSDetect = 4096,
        InitialBlankTerminatesInput = 1024,
        LimitsChecked = 2,
        NoDwgLimitsChecking = 16,
        NoNegativeResponseAccepted = 64,
        NoZDirectionOrtho = 8192,
        NoZeroResponseAccepted = 32,
        NullResponseAccepted = 2048,
        UseBasePointElevation = 16384,
        AcceptOtherInputString = 32768,
        NoZeroResponseAcceptedAndNoNegative = 96,
    }

    public enum CursorType
    {
        NoSpecialCursor = 0,
        Crosshair = 1,
        RectCursor = 2,
        RubberBand = 3,
    }

    public abstract class JigPromptOptions : PromptOptions
    {
        protected JigPromptOptions(string message) : base(message) { }
        public UserInputControls UserInputControls { get; set; }
        public CursorType Cursor { get; set; }
    }

    public abstract class JigPromptGeometryOptions : JigPromptOptions
    {
        protected JigPromptGeometryOptions(string message) : base(message) { }
        public Point3d BasePoint { get; set; }
        public bool UseBasePoint { get; set; }
    }

    public class JigPromptPointOptions : JigPromptGeometryOptions
    {
        public JigPromptPointOptions() : base("") { }
        public JigPromptPointOptions(string message) : base(message) { }
    }

    public class JigPromptDistanceOptions : JigPromptGeometryOptions
    {
        public JigPromptDistanceOptions() : base("") { }
        public JigPromptDistanceOptions(string message) : base(message) { }
    }

    /// <summary>What a jig's sampler asks: each call reads one answer from the command line.</summary>
    public class JigPrompts
    {
        readonly Editor _editor;

        internal JigPrompts(Editor editor) { _editor = editor; }

        /// <summary>The last answer acquired, which ends the drag.</summary>
        internal PromptResult Last { get; private set; }

        public PromptPointResult AcquirePoint(JigPromptPointOptions options)
        {
            var result = _editor.AcquirePoint(options, options.UseBasePoint ? options.BasePoint : (Point3d?)null,
                (options.UserInputControls & UserInputControls.NullResponseAccepted) != 0);
            Last = result;
            return result;
        }

        public PromptPointResult AcquirePoint(string message) => AcquirePoint(new JigPromptPointOptions(message));

        public PromptDoubleResult AcquireDistance(JigPromptDistanceOptions options)
        {
            var controls = options.UserInputControls;
            var result = _editor.AcquireDistance(options, options.UseBasePoint ? options.BasePoint : (Point3d?)null,
                (controls & UserInputControls.NullResponseAccepted) != 0,
                (controls & UserInputControls.NoZeroResponseAccepted) == 0,
                (controls & UserInputControls.NoNegativeResponseAccepted) == 0);
            Last = result;
            return result;
        }

        public PromptDoubleResult AcquireDistance(string message) => AcquireDistance(new JigPromptDistanceOptions(message));
    }

    public abstract class Jig
    {
        protected Jig() { }

        protected internal abstract SamplerStatus Sampler(JigPrompts prompts);

        /// <summary>Shows the jig's state once the sample is taken.</summary>
        internal abstract void Show();
    }

    public abstract class DrawJig : Jig
    {
        protected DrawJig() { }

        protected internal abstract bool WorldDraw(WorldDraw draw);

        internal override void Show() => WorldDraw(new WorldDraw());
    }
}
