/*
 * Defines the serializable model for dynamic blocks and a set of sample blocks built from it. A
 * definition holds parameters, actions, parameter constraints, graph edges and an entity map; each
 * action names a driving parameter and carries a payload that matches its kind. An instance state
 * holds per-insert values keyed by parameter id, split into a numeric dictionary and a string
 * dictionary. CreateInitial seeds that state from the definition defaults, and the two Get methods
 * read values back, falling back to those defaults. Both Clone methods make deep copies through
 * JSON using the shared serializer options. Each sample builder first creates its geometry so that
 * action targets can use the element ids, then attaches a definition, builds the parameter set and
 * registers the block with the document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using AlbeDor.Core.Elements;

namespace AlbeDor.Core.DynamicBlocks
{
    /// <summary>
    /// A directed link from one node's port to another node's port, identified only by strings;
    /// none of the sample builders fill GraphEdges.
    /// </summary>
    public sealed class LcDynamicGraphEdge
    {
        public string FromNodeId { get; set; }
        public string FromPort { get; set; }
        public string ToNodeId { get; set; }
        public string ToPort { get; set; }
    }

    /// <summary>
    /// One user-facing parameter. Kind decides whether CreateInitial stores DefaultValue in the
    /// numeric dictionary or DefaultString in the string dictionary.
    /// </summary>
    public sealed class LcDynamicBlockParameter
    {
        /// <summary>
        /// This key is what actions (DrivingParameterId), constraints, lookup rows and the
        /// instance-state dictionaries use to find the parameter; CreateInitial skips a parameter
        /// whose Id is null or empty.
        /// </summary>
        public string Id { get; set; }
        public LcDynamicParameterKind Kind { get; set; }
        public string DisplayName { get; set; }
        /// <summary>
        /// CreateInitial reads DefaultValue for every kind except Visibility and reads
        /// DefaultString only for Visibility. GetStringParameterValue can still return
        /// DefaultString for any id that is missing from the string dictionary.
        /// </summary>
        public double DefaultValue { get; set; }
        public string DefaultString { get; set; }
        /// <summary>
        /// Grip position in block-local units; in the stretch sample, (100, 0) sits on the line's
        /// far endpoint.
        /// </summary>
        public double GripLocalX { get; set; }
        public double GripLocalY { get; set; }
        /// <summary>
        /// Grip direction defaults to +X, which gives (1, 0) when no direction is authored.
        /// </summary>
        public double GripDirX { get; set; } = 1;
        public double GripDirY { get; set; }
    }

    /// <summary>
    /// Direction for a Move action; no sample builder creates one.
    /// </summary>
    public sealed class MoveActionPayload
    {
        public double DirX { get; set; }
        public double DirY { get; set; }
    }

    /// <summary>
    /// FrameMin and FrameMax are opposite corners of an axis-aligned rectangle in block-local
    /// units. In the stretch sample, 95..105 by -2..2 encloses the line end at (100, 0) but not its
    /// start at (0, 0).
    /// </summary>
    public sealed class StretchActionPayload
    {
        public double FrameMinX { get; set; }
        public double FrameMinY { get; set; }
        public double FrameMaxX { get; set; }
        public double FrameMaxY { get; set; }
        /// <summary>
        /// Stretch direction; both stretch samples use (1, 0), which runs along their lines.
        /// </summary>
        public double DirX { get; set; }
        public double DirY { get; set; }
        /// <summary>
        /// Defaults to true, so JSON that omits the flag still enables it.
        /// </summary>
        public bool EnforceOrthogonalCoverage { get; set; } = true;
    }

    /// <summary>
    /// Base point of the rotation; the rotation sample puts it at the origin, 10 units before the
    /// line's start at (10, 0).
    /// </summary>
    public sealed class RotateActionPayload
    {
        public double BaseX { get; set; }
        public double BaseY { get; set; }
    }

    /// <summary>
    /// Base point of the scale; in the non-uniform sample, the line from (-40, 0) to (40, 0) is
    /// centred on it.
    /// </summary>
    public sealed class ScaleActionPayload
    {
        public double BaseX { get; set; }
        public double BaseY { get; set; }
        /// <summary>
        /// With Uniform false, ScaleYDrivingParameterId supplies the Y factor while the action's
        /// DrivingParameterId gives X, as in the non-uniform sample.
        /// </summary>
        public bool Uniform { get; set; } = true;
        public string ScaleYDrivingParameterId { get; set; }
    }

    /// <summary>
    /// Base point and axis for a Flip action; no sample builder creates one.
    /// </summary>
    public sealed class FlipActionPayload
    {
        public double BaseX { get; set; }
        public double BaseY { get; set; }
        /// <summary>
        /// The flip axis defaults to +X through the base point.
        /// </summary>
        public double AxisX { get; set; } = 1;
        public double AxisY { get; set; }
    }

    /// <summary>
    /// In both visibility samples each rule lists exactly one element, so state A shows one line
    /// and state B shows the other.
    /// </summary>
    public sealed class VisibilityRule
    {
        public string StateKey { get; set; }
        /// <summary>
        /// Element ids listed here are shown when the driving string equals StateKey.
        /// </summary>
        public List<long> VisibleDefinitionElementIds { get; set; } = new List<long>();
    }

    /// <summary>
    /// Rules are held in a list; the samples give one rule per state key.
    /// </summary>
    public sealed class VisibilityActionPayload
    {
        public List<VisibilityRule> Rules { get; set; } = new List<VisibilityRule>();
    }

    public sealed class LookupTableRow
    {
        /// <summary>
        /// The row matches on MatchDouble when set, otherwise on MatchString; null MatchDouble
        /// means no numeric match.
        /// </summary>
        public double? MatchDouble { get; set; }
        public string MatchString { get; set; }
        /// <summary>
        /// Keys are parameter ids. The lookup sample's rows write the Visibility parameter Vis
        /// through SetStrings and leave SetDoubles empty.
        /// </summary>
        public Dictionary<string, double> SetDoubles { get; set; } = new Dictionary<string, double>();
        public Dictionary<string, string> SetStrings { get; set; } = new Dictionary<string, string>();
    }

    /// <summary>
    /// Table for a Lookup action. The sample's rows key on 0 and 1, so the Type default of 0 lines
    /// up with the row that sets Vis to its own default, A.
    /// </summary>
    public sealed class LookupActionPayload
    {
        public List<LookupTableRow> Rows { get; set; } = new List<LookupTableRow>();
        /// <summary>
        /// Tolerance for comparing the driving value with MatchDouble, so 1.0000001 still matches a
        /// row keyed 1.
        /// </summary>
        public double Epsilon { get; set; } = 1e-6;
    }

    public sealed class LcDynamicParameterConstraint
    {
        /// <summary>
        /// Target value follows Source as Source * Scale + Offset; Len 100 with Scale 0.5 and
        /// Offset 0 gives HalfLen 50.
        /// </summary>
        public string TargetParameterId { get; set; }
        public string SourceParameterId { get; set; }
        public double Offset { get; set; }
        public double Scale { get; set; } = 1;
    }

    /// <summary>
    /// Two parameters drive the array: the action's DrivingParameterId and ColsDrivingParameterId
    /// here. The array sample drives the first with Rows and the second with Cols.
    /// </summary>
    public sealed class RectangularArrayPayload
    {
        public string ColsDrivingParameterId { get; set; }
        public double BaseCols { get; set; } = 1;
        /// <summary>
        /// Row and column steps are 2D offsets; the sample steps rows by (0, 14) and columns by
        /// (14, 0).
        /// </summary>
        public double RowOffsetX { get; set; }
        public double RowOffsetY { get; set; }
        public double ColOffsetX { get; set; }
        public double ColOffsetY { get; set; }
        /// <summary>
        /// Array counts are bounded by MinCount and MaxCount; the sample lowers the maximum to 32.
        /// </summary>
        public int MinCount { get; set; } = 1;
        public int MaxCount { get; set; } = 64;
    }

    /// <summary>
    /// Frame works as in the stretch payload; the polar sample's 45..55 by -3..3 encloses only the
    /// line end at (50, 0).
    /// </summary>
    public sealed class PolarStretchActionPayload
    {
        public double FrameMinX { get; set; }
        public double FrameMinY { get; set; }
        public double FrameMaxX { get; set; }
        public double FrameMaxY { get; set; }
        /// <summary>Direction in same coordinate frame as stretch authoring (degrees).</summary>
        public double BaseDirectionDeg { get; set; }
        /// <summary>
        /// Names a second driving parameter for the angle; in the sample it is DirAng, a Rotation
        /// parameter, while the action's own DrivingParameterId gives the distance.
        /// </summary>
        public string AngleDrivingParameterId { get; set; }
    }

    /// <summary>
    /// An action pairs a Kind with one driving parameter and the definition element ids it targets.
    /// The payload property that matters depends on Kind; the Array kind uses RectangularArray in
    /// the sample.
    /// </summary>
    public sealed class LcDynamicBlockAction
    {
        public string Id { get; set; }
        public LcDynamicActionKind Kind { get; set; }
        /// <summary>
        /// Must match a parameter Id. In the samples, a Visibility action points at a Visibility
        /// parameter, whose value lives in the string dictionary.
        /// </summary>
        public string DrivingParameterId { get; set; }
        /// <summary>
        /// Defaults to an empty list. The samples' lookup and visibility actions leave it empty,
        /// since the visibility payload names its own element ids.
        /// </summary>
        public List<long> TargetDefinitionElementIds { get; set; } = new List<long>();

        /// <summary>Exactly one payload block should be set per action kind.</summary>
        public MoveActionPayload Move { get; set; }
        public StretchActionPayload Stretch { get; set; }
        public RotateActionPayload Rotate { get; set; }
        public ScaleActionPayload Scale { get; set; }
        public FlipActionPayload Flip { get; set; }
        public VisibilityActionPayload Visibility { get; set; }
        public LookupActionPayload Lookup { get; set; }
        public RectangularArrayPayload RectangularArray { get; set; }
        public PolarStretchActionPayload PolarStretch { get; set; }
    }

    /// <summary>
    /// The complete dynamic behaviour attached to a block through LcBlock.DynamicDefinition; it is
    /// plain data, and Clone serializes it as a whole.
    /// </summary>
    public sealed class LcDynamicBlockDefinition
    {
        /// <summary>Bump when evaluation semantics change; SchemaVersion is persisted per definition.</summary>
        public const string CurrentSchemaVersion = "lc-dynblock-1";

        /// <summary>
        /// New definitions get the current tag from the initializer; deserializing JSON that
        /// carries SchemaVersion replaces it, so a stored definition keeps the tag it was saved
        /// with.
        /// </summary>
        public string SchemaVersion { get; set; } = CurrentSchemaVersion;

        /// <summary>
        /// Parameters, Actions, GraphEdges and ParameterConstraints all start as empty lists, which
        /// is why the samples can fill them with collection initializers instead of assigning new
        /// lists.
        /// </summary>
        public List<LcDynamicBlockParameter> Parameters { get; set; } = new List<LcDynamicBlockParameter>();
        public List<LcDynamicBlockAction> Actions { get; set; } = new List<LcDynamicBlockAction>();

        public List<LcDynamicGraphEdge> GraphEdges { get; set; } = new List<LcDynamicGraphEdge>();

        public List<LcDynamicParameterConstraint> ParameterConstraints { get; set; } = new List<LcDynamicParameterConstraint>();

        /// <summary>
        /// Maps string keys to definition element ids.
        /// </summary>
        public Dictionary<string, long> EntityMap { get; set; } = new Dictionary<string, long>();

        /// <summary>
        /// The samples leave the import flag and the three import strings at their defaults, false
        /// and null.
        /// </summary>
        public bool ImportedFromDwg { get; set; }

        public string DwgImportNote { get; set; }
        public string ImportCapability { get; set; }
        public string ImportReasonCode { get; set; }

        /// <summary>
        /// Deep copy by JSON round trip, so the clone shares no lists, dictionaries or payload
        /// objects with this definition.
        /// </summary>
        public LcDynamicBlockDefinition Clone()
        {
            // The round trip goes through JsonOptions, so null members are omitted and come back
            // as property initializer values; a null Parameters list, for example, returns as an
            // empty list.
            var json = JsonSerializer.Serialize(this, LcDynamicSerialization.JsonOptions);
            return JsonSerializer.Deserialize<LcDynamicBlockDefinition>(json, LcDynamicSerialization.JsonOptions);
        }
    }

    /// <summary>
    /// Per-insert values for a dynamic block, keyed by parameter id and tied to the definition's
    /// block by DefinitionBlockId.
    /// </summary>
    public sealed class LcDynamicBlockInstanceState
    {
        /// <summary>
        /// Set from the block's Id by CreateInitial.
        /// </summary>
        public long DefinitionBlockId { get; set; }
        /// <summary>
        /// Holds values for every parameter kind except Visibility, including Lookup and Rotation.
        /// </summary>
        public Dictionary<string, double> ParameterValues { get; set; } = new Dictionary<string, double>();
        /// <summary>
        /// Uses an ordinal comparer, so two parameter ids that differ only in case are separate
        /// entries.
        /// </summary>
        public Dictionary<string, string> StringParameterValues { get; set; } = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// -1 marks a state that has never been evaluated against any block version.
        /// </summary>
        public int LastEvaluatedBlockVersion { get; set; } = -1;

        /// <summary>
        /// CreateInitial leaves this at 0.
        /// </summary>
        public int EvalGeneration { get; set; }

        /// <summary>
        /// Seeds one value per parameter from the definition defaults; a block without a definition
        /// or parameter list gets an empty state bound only to the block id.
        /// </summary>
        public static LcDynamicBlockInstanceState CreateInitial(LcBlock block)
        {
            var st = new LcDynamicBlockInstanceState { DefinitionBlockId = block.Id };
            var def = block.DynamicDefinition;
            // The null-conditional covers two cases: a block with no definition and a definition
            // whose Parameters is null.
            if (def?.Parameters == null)
                return st;
            // The dictionary indexer overwrites, so a parameter id repeated in the list ends up
            // with the default of its last occurrence. For example, the lookup sample yields
            // ParameterValues {Type: 0} and StringParameterValues {Vis: "A"}.
            foreach (var p in def.Parameters)
            {
                // Parameters with no id cannot be addressed by actions or constraints, so they get
                // no stored value.
                if (string.IsNullOrEmpty(p.Id)) continue;
                // Visibility parameters carry a state key string; every other kind goes into the
                // numeric dictionary, never both.
                if (p.Kind == LcDynamicParameterKind.Visibility)
                    st.StringParameterValues[p.Id] = p.DefaultString ?? "";
                else
                    st.ParameterValues[p.Id] = p.DefaultValue;
            }
            return st;
        }

        /// <summary>
        /// Numeric read. A Visibility parameter's id is normally absent from ParameterValues, so
        /// for it this returns the DefaultValue, which is 0 unless set.
        /// </summary>
        public double GetParameterValue(string parameterId, LcDynamicBlockDefinition definition)
        {
            // A stored value wins even when it differs from the definition default; only a missing
            // key falls back to DefaultValue, and an unknown id or null definition gives 0.
            if (ParameterValues.TryGetValue(parameterId, out var v))
                return v;
            // FirstOrDefault takes the first parameter with a matching id, so a duplicate id later
            // in the list is never read here.
            var p = definition?.Parameters?.FirstOrDefault(x => x.Id == parameterId);
            // Example: with parameter Len defaulting to 100 and an empty ParameterValues, the
            // result is 100; with ParameterValues {Len: 140}, it is 140.
            return p?.DefaultValue ?? 0;
        }

        /// <summary>
        /// String counterpart of GetParameterValue, reading StringParameterValues and
        /// DefaultString; unlike the numeric read, it tolerates a null dictionary.
        /// </summary>
        public string GetStringParameterValue(string parameterId, LcDynamicBlockDefinition definition)
        {
            // A key mapped to null reads as an empty string rather than falling back to
            // DefaultString.
            if (StringParameterValues != null && StringParameterValues.TryGetValue(parameterId, out var v))
                return v ?? "";
            // In the visibility sample, a fresh state already holds Vis = "A"; if that key is
            // removed, this lookup finds the Vis parameter and returns its DefaultString, "A".
            var p = definition?.Parameters?.FirstOrDefault(x => x.Id == parameterId);
            // Unknown id, null definition or null DefaultString all give an empty string, so
            // callers never receive null.
            return p?.DefaultString ?? "";
        }

        /// <summary>
        /// Deep copy by JSON round trip, so edits to the clone's value dictionaries never reach
        /// this state.
        /// </summary>
        public LcDynamicBlockInstanceState Clone()
        {
            // The JSON round trip drops the Ordinal comparer given to StringParameterValues; the
            // clone's dictionary uses whatever comparer the deserializer creates.
            var json = JsonSerializer.Serialize(this, LcDynamicSerialization.JsonOptions);
            return JsonSerializer.Deserialize<LcDynamicBlockInstanceState>(json, LcDynamicSerialization.JsonOptions);
        }
    }

    /// <summary>Sample block builders for tests.</summary>
    public static class LcDynamicBlockSamples
    {
        /// <summary>
        /// Builds a line from (0, 0) to (100, 0) whose far end is the target of a stretch driven by
        /// Len, with Len's grip placed at that end.
        /// </summary>
        public static LcBlock CreateStretchableLineBlock(LcDocument doc, string blockName = "LC_DynLine")
        {
            var block = doc.CreateObject<LcBlock>();
            // Every builder calls Initilize right after CreateObject, before setting the name or
            // inserting any element.
            block.Initilize(doc);
            block.Name = blockName;
            block.BasePoint = MathLib.Vector2.Zero;
            // The line is created before the definition because the action below stores line.Id as
            // its target.
            var line = doc.CreateObject<Elements.LcLine>(new MathLib.Vector2(0, 0), new MathLib.Vector2(100, 0));
            block.InsertElement(line);
            // The nested Parameters = { ... } and Actions = { ... } initializers add items to the
            // lists the definition already created rather than replacing them.
            block.DynamicDefinition = new LcDynamicBlockDefinition
            {
                Parameters =
                {
                    new LcDynamicBlockParameter
                    {
                        // Len's default of 100 matches the line's drawn length of 100.
                        Id = "Len",
                        Kind = LcDynamicParameterKind.Linear,
                        DisplayName = "长度",
                        DefaultValue = 100,
                        GripLocalX = 100,
                        GripLocalY = 0,
                        GripDirX = 1,
                        GripDirY = 0
                    }
                },
                Actions =
                {
                    new LcDynamicBlockAction
                    {
                        // The action targets only the line, and its direction (1, 0) matches the
                        // grip direction given to Len.
                        Id = "stretchLen",
                        Kind = LcDynamicActionKind.Stretch,
                        DrivingParameterId = "Len",
                        TargetDefinitionElementIds = new List<long> { line.Id },
                        Stretch = new StretchActionPayload
                        {
                            FrameMinX = 95, FrameMinY = -2, FrameMaxX = 105, FrameMaxY = 2,
                            DirX = 1, DirY = 0
                        }
                    }
                }
            };
            // Called after DynamicDefinition is set so the parameter set is built from this
            // definition's parameters.
            block.ApplyDynamicParametersToParamSetDefinition();
            // The block is registered with the document only once it is fully configured.
            doc.Blocks.Add(block);
            return block;
        }

        /// <summary>Two line primitives, only one visible per state key.</summary>
        public static LcBlock CreateVisibilityTwoLinesBlock(LcDocument doc, string blockName = "LC_DynVis2")
        {
            var block = doc.CreateObject<LcBlock>();
            block.Initilize(doc);
            block.Name = blockName;
            block.BasePoint = MathLib.Vector2.Zero;
            var l1 = doc.CreateObject<Elements.LcLine>(new MathLib.Vector2(0, 0), new MathLib.Vector2(80, 0));
            var l2 = doc.CreateObject<Elements.LcLine>(new MathLib.Vector2(0, 25), new MathLib.Vector2(80, 25));
            block.InsertElement(l1);
            block.InsertElement(l2);
            block.DynamicDefinition = new LcDynamicBlockDefinition
            {
                Parameters =
                {
                    new LcDynamicBlockParameter
                    {
                        // Because this is the Visibility kind, CreateInitial puts DefaultString
                        // "A" into StringParameterValues; DefaultValue stays 0 and is stored
                        // nowhere.
                        Id = "Vis",
                        Kind = LcDynamicParameterKind.Visibility,
                        DisplayName = "状态",
                        DefaultString = "A"
                    }
                },
                Actions =
                {
                    new LcDynamicBlockAction
                    {
                        // No TargetDefinitionElementIds are set here; the elements come from each
                        // rule's VisibleDefinitionElementIds.
                        Id = "visRule",
                        Kind = LcDynamicActionKind.Visibility,
                        DrivingParameterId = "Vis",
                        Visibility = new VisibilityActionPayload
                        {
                            Rules = new List<VisibilityRule>
                            {
                                new VisibilityRule { StateKey = "A", VisibleDefinitionElementIds = new List<long> { l1.Id } },
                                new VisibilityRule { StateKey = "B", VisibleDefinitionElementIds = new List<long> { l2.Id } }
                            }
                        }
                    }
                }
            };
            block.ApplyDynamicParametersToParamSetDefinition();
            doc.Blocks.Add(block);
            return block;
        }

        /// <summary>Lookup on Type sets Vis, which then drives visibility.</summary>
        public static LcBlock CreateLookupDrivingVisibilityBlock(LcDocument doc, string blockName = "LC_DynLookupVis")
        {
            var block = doc.CreateObject<LcBlock>();
            block.Initilize(doc);
            block.Name = blockName;
            var l1 = doc.CreateObject<Elements.LcLine>(new MathLib.Vector2(0, 0), new MathLib.Vector2(60, 0));
            var l2 = doc.CreateObject<Elements.LcLine>(new MathLib.Vector2(0, 15), new MathLib.Vector2(60, 15));
            block.InsertElement(l1);
            block.InsertElement(l2);
            block.DynamicDefinition = new LcDynamicBlockDefinition
            {
                Parameters =
                {
                    new LcDynamicBlockParameter { Id = "Type", Kind = LcDynamicParameterKind.Lookup, DisplayName = "类型", DefaultValue = 0 },
                    new LcDynamicBlockParameter
                    {
                        Id = "Vis",
                        Kind = LcDynamicParameterKind.Visibility,
                        DisplayName = "可见性(查表驱动)",
                        DefaultString = "A"
                    }
                },
                Actions =
                {
                    new LcDynamicBlockAction
                    {
                        // The Lookup action is keyed on Type, a Lookup-kind parameter held in the
                        // numeric dictionary, while its rows write Vis in the string dictionary.
                        Id = "lookupVis",
                        Kind = LcDynamicActionKind.Lookup,
                        DrivingParameterId = "Type",
                        Lookup = new LookupActionPayload
                        {
                            Rows =
                            {
                                new LookupTableRow
                                {
                                    // Type 0 sets Vis to A and Type 1 sets Vis to B; the Lookup
                                    // action is listed before the Visibility action it feeds.
                                    MatchDouble = 0,
                                    SetStrings = { ["Vis"] = "A" }
                                },
                                new LookupTableRow
                                {
                                    MatchDouble = 1,
                                    SetStrings = { ["Vis"] = "B" }
                                }
                            }
                        }
                    },
                    new LcDynamicBlockAction
                    {
                        Id = "applyVis",
                        Kind = LcDynamicActionKind.Visibility,
                        DrivingParameterId = "Vis",
                        Visibility = new VisibilityActionPayload
                        {
                            Rules = new List<VisibilityRule>
                            {
                                new VisibilityRule { StateKey = "A", VisibleDefinitionElementIds = new List<long> { l1.Id } },
                                new VisibilityRule { StateKey = "B", VisibleDefinitionElementIds = new List<long> { l2.Id } }
                            }
                        }
                    }
                }
            };
            block.ApplyDynamicParametersToParamSetDefinition();
            doc.Blocks.Add(block);
            return block;
        }

        /// <summary>
        /// Builds a line from (10, 0) to (90, 0) targeted by a rotation driven by Ang, whose grip
        /// sits at the line end (90, 0).
        /// </summary>
        public static LcBlock CreateRotatingLineBlock(LcDocument doc, string blockName = "LC_DynRotLine")
        {
            var block = doc.CreateObject<LcBlock>();
            block.Initilize(doc);
            block.Name = blockName;
            var line = doc.CreateObject<Elements.LcLine>(new MathLib.Vector2(10, 0), new MathLib.Vector2(90, 0));
            block.InsertElement(line);
            block.DynamicDefinition = new LcDynamicBlockDefinition
            {
                Parameters =
                {
                    new LcDynamicBlockParameter
                    {
                        // GripDirX and GripDirY are not set, so this grip keeps the default
                        // direction (1, 0).
                        Id = "Ang",
                        Kind = LcDynamicParameterKind.Rotation,
                        DisplayName = "角度",
                        DefaultValue = 0,
                        GripLocalX = 90,
                        GripLocalY = 0
                    }
                },
                Actions =
                {
                    new LcDynamicBlockAction
                    {
                        // The rotate base (0, 0) lies off the line, 10 units before its start, so
                        // the pivot is not on the line itself.
                        Id = "rotLine",
                        Kind = LcDynamicActionKind.Rotate,
                        DrivingParameterId = "Ang",
                        TargetDefinitionElementIds = new List<long> { line.Id },
                        Rotate = new RotateActionPayload { BaseX = 0, BaseY = 0 }
                    }
                }
            };
            block.ApplyDynamicParametersToParamSetDefinition();
            doc.Blocks.Add(block);
            return block;
        }

        /// <summary>
        /// Builds one circle of radius 4 centred at (6, 6), targeted by a rectangular array driven
        /// by Rows and Cols.
        /// </summary>
        public static LcBlock CreateRectangularArrayCirclesBlock(LcDocument doc, string blockName = "LC_DynArrayCircles")
        {
            var block = doc.CreateObject<LcBlock>();
            block.Initilize(doc);
            block.Name = blockName;
            block.BasePoint = MathLib.Vector2.Zero;
            // With steps of 14 and a circle diameter of 8, circles one step apart leave a gap of
            // 6; the defaults of 2 rows and 3 columns describe 2 × 3 = 6 positions.
            var c = doc.CreateObject<Elements.LcCircle>(new MathLib.Vector2(6, 6), 4);
            block.InsertElement(c);
            block.DynamicDefinition = new LcDynamicBlockDefinition
            {
                Parameters =
                {
                    new LcDynamicBlockParameter
                    {
                        // Counts are stored as doubles, the same way as any other numeric
                        // parameter.
                        Id = "Rows", Kind = LcDynamicParameterKind.Linear, DisplayName = "行数", DefaultValue = 2
                    },
                    new LcDynamicBlockParameter
                    {
                        Id = "Cols", Kind = LcDynamicParameterKind.Linear, DisplayName = "列数", DefaultValue = 3
                    }
                },
                Actions =
                {
                    new LcDynamicBlockAction
                    {
                        Id = "rectArray",
                        Kind = LcDynamicActionKind.Array,
                        DrivingParameterId = "Rows",
                        TargetDefinitionElementIds = new List<long> { c.Id },
                        RectangularArray = new RectangularArrayPayload
                        {
                            ColsDrivingParameterId = "Cols",
                            RowOffsetX = 0,
                            RowOffsetY = 14,
                            ColOffsetX = 14,
                            ColOffsetY = 0,
                            MinCount = 1,
                            MaxCount = 32
                        }
                    }
                }
            };
            block.ApplyDynamicParametersToParamSetDefinition();
            doc.Blocks.Add(block);
            return block;
        }

        /// <summary>
        /// Builds a line from (0, 0) to (50, 0) targeted by a polar stretch with BaseDirectionDeg
        /// 45, driven by distance Dist and angle DirAng.
        /// </summary>
        public static LcBlock CreatePolarStretchLineBlock(LcDocument doc, string blockName = "LC_DynPolarStretch")
        {
            var block = doc.CreateObject<LcBlock>();
            block.Initilize(doc);
            block.Name = blockName;
            var line = doc.CreateObject<Elements.LcLine>(new MathLib.Vector2(0, 0), new MathLib.Vector2(50, 0));
            block.InsertElement(line);
            block.DynamicDefinition = new LcDynamicBlockDefinition
            {
                Parameters =
                {
                    new LcDynamicBlockParameter
                    {
                        Id = "Dist",
                        Kind = LcDynamicParameterKind.Linear,
                        DisplayName = "距离",
                        DefaultValue = 0
                    },
                    new LcDynamicBlockParameter
                    {
                        Id = "DirAng",
                        Kind = LcDynamicParameterKind.Rotation,
                        DisplayName = "方向角",
                        DefaultValue = 0
                    }
                },
                Actions =
                {
                    new LcDynamicBlockAction
                    {
                        // One action reads two parameters: DrivingParameterId supplies Dist and
                        // AngleDrivingParameterId supplies DirAng, and both default to 0.
                        Id = "pStretch",
                        Kind = LcDynamicActionKind.PolarStretch,
                        DrivingParameterId = "Dist",
                        TargetDefinitionElementIds = new List<long> { line.Id },
                        PolarStretch = new PolarStretchActionPayload
                        {
                            FrameMinX = 45, FrameMinY = -3, FrameMaxX = 55, FrameMaxY = 3,
                            BaseDirectionDeg = 45,
                            AngleDrivingParameterId = "DirAng"
                        }
                    }
                }
            };
            block.ApplyDynamicParametersToParamSetDefinition();
            doc.Blocks.Add(block);
            return block;
        }

        /// <summary>
        /// Full line length is <c>Len</c>; derived <c>HalfLen</c> satisfies <c>HalfLen = Len * 0.5</c> and drives the stretch.
        /// </summary>
        public static LcBlock CreateConstrainedHalfLengthLineBlock(LcDocument doc, string blockName = "LC_DynConstraintLine")
        {
            var block = doc.CreateObject<LcBlock>();
            block.Initilize(doc);
            block.Name = blockName;
            var line = doc.CreateObject<Elements.LcLine>(new MathLib.Vector2(0, 0), new MathLib.Vector2(100, 0));
            block.InsertElement(line);
            block.DynamicDefinition = new LcDynamicBlockDefinition
            {
                Parameters =
                {
                    new LcDynamicBlockParameter
                    {
                        // Len's default of 100 times 0.5 gives 50, which is HalfLen's default, so
                        // the defaults already agree with the constraint below.
                        Id = "Len",
                        Kind = LcDynamicParameterKind.Linear,
                        DisplayName = "总长",
                        DefaultValue = 100
                    },
                    new LcDynamicBlockParameter
                    {
                        Id = "HalfLen",
                        Kind = LcDynamicParameterKind.Linear,
                        DisplayName = "半长(派生)",
                        DefaultValue = 50
                    }
                },
                ParameterConstraints =
                {
                    new LcDynamicParameterConstraint
                    {
                        // HalfLen is the target and Len the source; the stretch below is driven by
                        // HalfLen, not by Len directly.
                        TargetParameterId = "HalfLen",
                        SourceParameterId = "Len",
                        Scale = 0.5,
                        Offset = 0
                    }
                },
                Actions =
                {
                    new LcDynamicBlockAction
                    {
                        // The frame 95..105 by -3..3 encloses the line end at (100, 0), the same
                        // end the plain stretch sample uses.
                        Id = "stretchHalf",
                        Kind = LcDynamicActionKind.Stretch,
                        DrivingParameterId = "HalfLen",
                        TargetDefinitionElementIds = new List<long> { line.Id },
                        Stretch = new StretchActionPayload
                        {
                            FrameMinX = 95, FrameMinY = -3, FrameMaxX = 105, FrameMaxY = 3,
                            DirX = 1, DirY = 0
                        }
                    }
                }
            };
            block.ApplyDynamicParametersToParamSetDefinition();
            doc.Blocks.Add(block);
            return block;
        }

        /// <summary>Non-uniform scale on both axes; set <c>Uniform</c> false and destination parameter id.</summary>
        public static LcBlock CreateNonUniformScaleLineBlock(LcDocument doc, string blockName = "LC_DynScaleXY")
        {
            var block = doc.CreateObject<LcBlock>();
            block.Initilize(doc);
            block.Name = blockName;
            // The line from (-40, 0) to (40, 0) is centred on the scale base (0, 0), and both Sx
            // and Sy default to 100.
            var line = doc.CreateObject<Elements.LcLine>(new MathLib.Vector2(-40, 0), new MathLib.Vector2(40, 0));
            block.InsertElement(line);
            block.DynamicDefinition = new LcDynamicBlockDefinition
            {
                Parameters =
                {
                    new LcDynamicBlockParameter
                    {
                        Id = "Sx",
                        Kind = LcDynamicParameterKind.Linear,
                        DisplayName = "X 比例%",
                        DefaultValue = 100
                    },
                    new LcDynamicBlockParameter
                    {
                        Id = "Sy",
                        Kind = LcDynamicParameterKind.Linear,
                        DisplayName = "Y 比例%",
                        DefaultValue = 100
                    }
                },
                Actions =
                {
                    new LcDynamicBlockAction
                    {
                        // Sx drives the action through DrivingParameterId, while Sy is named in
                        // the payload as ScaleYDrivingParameterId.
                        Id = "scaleXY",
                        Kind = LcDynamicActionKind.Scale,
                        DrivingParameterId = "Sx",
                        TargetDefinitionElementIds = new List<long> { line.Id },
                        Scale = new ScaleActionPayload
                        {
                            BaseX = 0,
                            BaseY = 0,
                            Uniform = false,
                            ScaleYDrivingParameterId = "Sy"
                        }
                    }
                }
            };
            block.ApplyDynamicParametersToParamSetDefinition();
            doc.Blocks.Add(block);
            return block;
        }
    }
}
