/*
 * Implements the editor behaviour for elevation marks: an interactive two-point creation command,
 * drawing of the mark and its text, grip editing and a property panel. ExecCreate loops over a
 * mark point and a direction point, copying settings from the elevation window's string dictionary
 * onto each new element, while DrawAuxLines previews the mark from the same settings. Draw,
 * DragDraw and DrawAuxLines derive the quadrant, direction matrix and lead length the same way and
 * pass them to DrawMark and DrawText. Both draw methods store origin-relative geometry or text
 * offsets in one shared cache, so later calls only translate them. Grip drags are recorded by
 * SetDragGrip, previewed by DrawDragGrip and applied when the drag ends.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Drawing;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using AlbeDor.Runtime.Interface;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using ThreeJs4Net;

namespace AlbeDor.Drawing.Actions
{
	public class DimElevationAction : ElementAction
	{
		/// <summary>
		/// A single creation method with two steps. ExecCreate reads Steps[0] for the mark point
		/// and Steps[1] for the direction point, and passes each step's Options string to the
		/// inputer as its prompt.
		/// </summary>
		private static readonly LcCreateMethod[] CreateMethods = new LcCreateMethod[]
		{
			new LcCreateMethod
			{
				Name = "DimElevation",
				Description = "创建标高",
				Steps = new LcCreateStep[]
				{
					new LcCreateStep
					{
						Name = "Step0",
						Options = "请点取标高点:"
					},
					new LcCreateStep
					{
						Name = "Step1",
						Options = "请点取标高方向<退出>:"
					}
				}
			}
		};

		private string _gripName;

		private Vector2 _position;

		private LcBasePoint _basePoint;

		private double leadLength1 = 764;

		/// <summary>
		/// Fallback quadrant used whenever GetRelativeQuadrant yields 0. Only DrawAuxLines writes
		/// it, so it holds the last non-zero quadrant seen during the creation preview.
		/// </summary>
		private int lastDimTextDirKey;

		/// <summary>
		/// True between the first non-final SetDragGrip call and the final one. DrawDragGrip draws
		/// a preview only while it is set.
		/// </summary>
		private bool IsChange;

		private string BlockName
		{
			get
			{
				return "DimElevation";
			}
		}

		public LcDocument LcDocument { get; set; }
		public int lastTextContentsHash;

		public DimElevationAction()
		{
		}

		/// <summary>
		/// The editor-bound instance used for an actual command run. The parameterless constructor
		/// above is the one registered by Initilize.
		/// </summary>
		public DimElevationAction(IDocumentEditor docEditor) : base(docEditor)
		{
			commandCtrl.WriteInfo("命令：DimElevation");
			LcDocument = docRt.Document;
		}

		/// <summary>
		/// Registers one shared instance under the DimElevation element type, so every element of
		/// that type is drawn and edited through this object and its shared cache.
		/// </summary>
		internal static void Initilize()
		{
			ElementActions.DimElevationAction = new DimElevationAction();
			AlbeDor.Core.LcDocument.ElementActions.Add(BuiltinElementType.DimElevation, ElementActions.DimElevationAction);
		}

		/// <summary>
		/// Because the method is async void, it returns to the caller at the first await, and the
		/// caller cannot await the whole command.
		/// </summary>
		public async void ExecCreate(string[] args = null)
		{
			await StartCreating();
			inputer = new PointInputer(docEditor);
			var elevationMethod = CreateMethods[0];
			currExcuteName = "DimElevation";
			var elevationWindow = (IDimElevationWindow)AppRuntime.UISystem.CreateWindow("DimElevationWindow", this);
			AppRuntime.UISystem.ShowWindow(elevationWindow, null);
			// The window's dictionary is kept by reference. DrawAuxLines reads it again on every
			// preview frame, so changes made in the window while the command runs show up at once.
			DicElevationConfig = elevationWindow.DicElevationConfig;
			// Creates marks one after another until either prompt is cancelled. A second point
			// that fails the checks below starts over at the first prompt and replaces firstPoint.
			while (true)
			{
				var step0 = elevationMethod.Steps[0];
				inputer.InputSystem.DynamicInput.SetInputCoordinate();
				var result = await inputer.Execute(step0.Options, false);
				if (inputer.isCancelled)
				{
					Cancel();
					break;
				}
				else
				{
					// Takes Extent when the inputer returns no ValueX, and otherwise takes ValueX.
					// The point is cloned so later edits to the input result cannot move
					// firstPoint.
					if (result.ValueX == null && result.Extent != null)
					{
						firstPoint = ((Vector2)result.Extent).Clone();
					}
					else
					{
						firstPoint = ((Vector2)result.ValueX).Clone();
					}
				}
				var step1 = elevationMethod.Steps[1];
				// Switches dynamic input to length/angle mode, because the second click gives the
				// direction from the first point rather than a new position.
				inputer.InputSystem.DynamicInput.SetInputLengthAngle();
				result = await inputer.Execute(step1.Options, false);
				if (inputer.isCancelled)
				{
					Cancel();
					break;
				}
				else
				{
					// An element is created only when the second input has both ValueX and Extent
					// and Extent differs from firstPoint. Otherwise nothing is created for this
					// round.
					if (result.ValueX != null)
					{
						if (result.Extent != null)
						{
							if (result.Extent != firstPoint)
							{
								var secondPoint = (Vector2)result.Extent;
								//创建实体
								var dimElevation = this.docRt.Document.CreateObject<LcDimElevation>();
								// Each setting is read through the dictionary indexer, so a
								// missing key throws. A value that fails to parse leaves false for
								// the booleans and 0 for TextHeight.
								bool.TryParse(DicElevationConfig["ElevationTextAlignment"], out dimElevation.ElevationTextIsAlignment);
								dimElevation.TextStyleName = DicElevationConfig["TextStyleName"];
								dimElevation.Accuracy = DicElevationConfig["Accuracy"];
								double.TryParse(DicElevationConfig["TextHeight"], out dimElevation.TextHeight);
								bool.TryParse(DicElevationConfig["ElevationAddBrackets"], out dimElevation.ElevationAddBrackets);
								bool.TryParse(DicElevationConfig["RemarkAddBrackets"], out dimElevation.RemarkAddBrackets);
								// Mark and text start at the same point. Later text-position grips
								// move TextInsertPoint on its own.
								dimElevation.MarkInsertPoint = firstPoint.Clone();
								dimElevation.TextInsertPoint = firstPoint.Clone();
								dimElevation.SecondPoint = secondPoint;
								dimElevation.MarkTextContent = DicElevationConfig["MarkTextContent"].ToString();
								dimElevation.TextColor = ValueFrom.ColorList["白"];
								// 0.3 is the same coefficient that DrawAuxLines passes to
								// DrawText, so the preview and the created element place their
								// text alike.
								dimElevation.BaseLineDistanceCoefficient = 0.3;
								bool.TryParse(DicElevationConfig["IsHasLeandLine"], out bool isHasLeandLine);
								dimElevation.IsHasLeandLine = isHasLeandLine;
								bool.TryParse(DicElevationConfig["IsHasBaseLine"], out bool isHasBaseLine);
								dimElevation.IsHasBaseLine = isHasBaseLine;
								bool.TryParse(DicElevationConfig["IsHasSolidFill"], out bool isHasSolidFill);
								dimElevation.IsHasSolidFill = isHasSolidFill;
								// The element's box points and grips are set before insertion and
								// before ResetBoundingBox, so the inserted element already has its
								// geometry.
								dimElevation.RefreshLcDimElevationBoxPoint();
								vportRt.ActiveElementSet.InsertElement(dimElevation);
								// SetGripInfo takes the mark and direction grips from the mark
								// cache, which the preview has filled for the current settings.
								// The out direction is not used here.
								SetGripInfo(dimElevation, out var gripElevationDirection);
								// Clearing firstPoint makes DrawAuxLines go back to previewing the
								// mark at the cursor for the next element.
								firstPoint = null;
								dimElevation.ResetBoundingBox();
							}
						}
					}
				}
			}
			// Runs after either cancel branch leaves the loop. It closes the settings window,
			// drops the inputer and ends the creation state.
			if (elevationWindow != null)
			{
				AppRuntime.UISystem.Dispose(elevationWindow);
			}
			inputer = null;
			EndCreating();
		}

		/// <summary>
		/// Recomputes the four grip positions of an element and stores them with SetGripPiont. The
		/// mark grip and the direction grip come only from cached mark geometry. If no cache entry
		/// matches the element's quadrant, lead length and flags, or if the mark is solid-filled,
		/// both stay null, and textGrip is then computed from a null mark grip.
		/// </summary>
		public void SetGripInfo(LcDimElevation lcDimElevation, out Vector2 gripElevationDirection)
		{
			var activedMarkGrips = new List<Vector2>();
			var activedTriangleGrips = new List<Vector2>();
			var relativeQuadrant = LcDimElevation.GetRelativeQuadrant(lcDimElevation.MarkInsertPoint, lcDimElevation.SecondPoint);
			// A quadrant of 0 falls back to the last preview quadrant, matching how the draw
			// methods choose the key, so the same cache entry is found.
			relativeQuadrant = relativeQuadrant == 0 ? lastDimTextDirKey : relativeQuadrant;
			//标高标文字方向数据
			var ePoint = LcDimElevation.GetElevationDirection(relativeQuadrant);
			//标高标记标高文字内容列表
			var contents = LcDimElevation.GetElevationContents(lcDimElevation.MarkTextContent, lcDimElevation.Accuracy, lcDimElevation.ElevationAddBrackets, lcDimElevation.RemarkAddBrackets, false);
			//标高标记引线长度
			var leadLength = LcDimElevation.GetMarkLeadLength(lcDimElevation.TextStyleName, contents, docRt.Document.ActiveDimStyle.DimScale * lcDimElevation.TextHeight);
			var baseInsertPoint = lcDimElevation.MarkInsertPoint.Clone();
			// Cached points are relative to the origin. This matrix translates them to the mark
			// insert point, for example origin-relative (2,1) with insert (100,50) becomes
			// (102,51).
			var elevationMarkMoveMat = Matrix3.GetMove(new Vector2(), baseInsertPoint);
			// Built from the same five inputs DrawMark hashes, so this finds the entry DrawMark
			// stored. Text entries share the dictionary, which is why the loop skips MarkText
			// items.
			int markHashCode = GetMarkHashCode(relativeQuadrant, leadLength, lcDimElevation.IsHasLeandLine, lcDimElevation.IsHasBaseLine, lcDimElevation.IsHasSolidFill);
			if (markInfoCacheDic.ContainsKey(markHashCode))
			{
				foreach (var info in markInfoCacheDic[markHashCode])
				{
					if (!info.CheckCacheInfoType(ElevationCacheInfoType.MarkText))
					{
						// Points are cloned before translation so the cached origin-relative
						// copies stay unchanged for later calls.
						var canvsPoints = info.Points.Select(m => m.Clone()).ToList();
						canvsPoints.ForEach(p => p.ApplyMatrix3(elevationMarkMoveMat));
						if (!info.IsHasSolidFill)
						{
							if (info.CheckCacheInfoType(ElevationCacheInfoType.MarkLine))
							{
								// The triangle outline feeds the direction grip and the lead line
								// feeds the mark grip. Solid-filled entries are skipped, so a
								// filled mark yields neither grip.
								activedTriangleGrips = ListExt.Clone(canvsPoints);
							}
							if (info.CheckCacheInfoType(ElevationCacheInfoType.LeadLine))
							{
								activedMarkGrips = ListExt.Clone(canvsPoints);
							}
						}
					}
				}
			}
			Vector2 markGripInsertPoint = null;
			Vector2 elevationGripInsert = null;
			Vector2 directionGrip = null;
			Vector2 textGrip = null;
			if (activedMarkGrips.Count > 0)
			{
				// The mark grip is the last point of the lead line, that is, its far end.
				markGripInsertPoint = activedMarkGrips.Last();
			}
			elevationGripInsert = baseInsertPoint;
			if (activedTriangleGrips.Count > 0)
			{
				// The direction grip is the third point of the cached triangle outline.
				directionGrip = activedTriangleGrips[2];
			}
			gripElevationDirection = directionGrip;
			// The text grip is derived from the mark grip, the quadrant and the base-line
			// coefficient. elevationGripInsert is always the untransformed insert point.
			textGrip = LcDimElevation.GetTextGripPosition(markGripInsertPoint, relativeQuadrant, lcDimElevation.BaseLineDistanceCoefficient);
			lcDimElevation.SetGripPiont(markGripInsertPoint, elevationGripInsert, directionGrip, textGrip);
		}

		private Vector2 point { get; set; }
		private PointInputer inputer { get; set; }
		private Vector2 firstPoint { get; set; }
		private LcDimElevation _LcDimElevation { get; set; }
		private string lcDimElevationgGripName { get; set; }
		private Vector2 gripMovePosition { get; set; }

		/// <summary>
		/// Setting strings keyed by name. ExecCreate replaces this with the window's dictionary,
		/// and both ExecCreate and DrawAuxLines read it by key.
		/// </summary>
		protected Dictionary<string, string> DicElevationConfig = new Dictionary<string, string>();

		/// <summary>
		/// One cache for mark geometry and text placement, keyed by GetMarkHashCode or
		/// GetMarkTextHashCode. Entries are added and never removed, so each new combination of
		/// inputs adds a list that lasts as long as this instance.
		/// </summary>
		private Dictionary<int, List<ElevationCacheInfo>> markInfoCacheDic = new Dictionary<int, List<ElevationCacheInfo>>();

		/// <summary>
		/// Combines the string hash of each input's text form. Two lead lengths whose ToString
		/// output is identical, such as 764 and 764.0, share a key, and because string hashes vary
		/// from process to process, keys have meaning only within one run.
		/// </summary>
		public int GetMarkHashCode(int offsetDirKeyByQuadrant, double leadLength, bool isHasLeandLine,
			bool isHasBaseLine, bool isHasSolidFill)
		{
			var hash = new HashCode();
			hash.Add(offsetDirKeyByQuadrant.ToString().GetHashCode());
			hash.Add(leadLength.ToString().GetHashCode());
			hash.Add(isHasLeandLine.ToString().GetHashCode());
			hash.Add(isHasBaseLine.ToString().GetHashCode());
			hash.Add(isHasSolidFill.ToString().GetHashCode());
			return hash.ToHashCode();
		}

		/// <summary>
		/// Key for the cached text placement. Position is not part of it, because the cached
		/// TextMatrix is an offset that DrawText2 applies to the paint's own Position. Any
		/// text field that affects layout must be included here.
		/// </summary>
		public int GetMarkTextHashCode(double leadLength, int offsetDirKeyByQuadrant, string markTextContent,
			string accuracy, bool elevationAddBrackets, bool remarkAddBrackets,
			bool textIsAlignment, string textStyleName, double textHeight, bool isHasLeandLine,
			bool isHasSolidFill, double baseLineDistanceCoefficient)
		{
			var hash = new HashCode();
			hash.Add(leadLength.ToString().GetHashCode());
			hash.Add(offsetDirKeyByQuadrant.ToString().GetHashCode());
			hash.Add(markTextContent.ToString().GetHashCode());
			hash.Add(accuracy.ToString().GetHashCode());
			hash.Add(elevationAddBrackets.ToString().GetHashCode());
			hash.Add(remarkAddBrackets.ToString().GetHashCode());
			hash.Add(textIsAlignment.ToString().GetHashCode());
			hash.Add(textStyleName.ToString().GetHashCode());
			hash.Add(textHeight.ToString().GetHashCode());
			hash.Add(isHasLeandLine.ToString().GetHashCode());
			hash.Add(isHasSolidFill.ToString().GetHashCode());
			hash.Add(baseLineDistanceCoefficient.ToString().GetHashCode());
			return hash.ToHashCode();
		}

		/// <summary>
		/// Draws the elevation text at offsets from paint.Position and records each offset on the
		/// first call for a key. Empty entries from GetElevationContents are skipped and are not
		/// cached.
		/// </summary>
		public void DrawText(LcTextPaint paint, LcCanvas2d canvas, double leadLength, int offsetDirKeyByQuadrant,
			Matrix3 elevationDir, string markTextContent, string accuracy, bool elevationAddBrackets, bool remarkAddBrackets,
			bool textIsAlignment, string textStyleName, double textHeight, bool isHasLeandLine,
			bool isHasSolidFill, double baseLineDistanceCoefficient)
		{
			var cache = new List<ElevationCacheInfo>();
			var markTextHashCode = GetMarkTextHashCode(leadLength, offsetDirKeyByQuadrant, markTextContent, accuracy, elevationAddBrackets,
			remarkAddBrackets,
			textIsAlignment, textStyleName, textHeight, isHasLeandLine,
			isHasSolidFill, baseLineDistanceCoefficient);
			// On a cache hit the stored matrices are drawn again exactly as they are; they hold
			// offsets from the paint's Position, so the text lands at this call's Position.
			if (markInfoCacheDic.ContainsKey(markTextHashCode))
			{
				foreach (var info in markInfoCacheDic[markTextHashCode])
				{
					if (info.CheckCacheInfoType(ElevationCacheInfoType.MarkText))
					{
						if (!string.IsNullOrEmpty(info.TextContent))
						{

							canvas.DrawText2(paint, info.TextContent, info.TextMatrix);
						}
					}
				}
				return;
			}

			//多个内容   数字+备注
			var contents = LcDimElevation.GetElevationContents(markTextContent, accuracy, elevationAddBrackets,
				remarkAddBrackets, true);
			// The index k is passed on, so each entry in the list, the number and then any remark,
			// gets its own line offset.
			for (int k = 0; k < contents.Count; k++)
			{
				var content = contents[k];
				if (!string.IsNullOrEmpty(content))
				{
					var textInfo = LcDimElevation.CalcTextInsertPoint(content, k, textIsAlignment, textStyleName, textHeight,
						docRt.Document.ActiveDimStyle.DimScale, leadLength);
					// Yields the offset matrix for this line from the text metrics, font size,
					// quadrant and direction. The mark's position does not take part, which keeps
					// the cached value valid wherever the mark is placed.
					var point = LcDimElevation.CalcElevationMarkTextInsertP(textInfo, paint.Size, offsetDirKeyByQuadrant, elevationDir,
						textIsAlignment, leadLength,
						isHasLeandLine, isHasSolidFill,
						baseLineDistanceCoefficient);
					canvas.DrawText2(paint, textInfo.Content, point);
					cache.Add(new ElevationCacheInfo(textInfo.Content, point));
				}
			}
			// Stored only on a miss, so the list holds exactly the lines drawn in this call. A
			// later hit draws those same lines.
			markInfoCacheDic.Add(markTextHashCode, cache);
		}

		/// <summary>
		/// Draws the triangle, and the base line and lead line when enabled, at baseInsertPoint,
		/// caching the origin-relative geometry under the mark key. On a miss it returns the
		/// translated triangle points. On a hit it returns the cached triangle outline for
		/// non-filled marks, and an empty list for filled ones. leadLinePoints receives the
		/// translated lead line whenever one is drawn.
		/// </summary>
		public List<Vector2> DrawMark(LcCanvas2d canvas, LcPaint pen,
			int offsetDirKeyByQuadrant, Matrix3 elevationDir, double leadLength, bool isHasLeandLine,
			bool isHasBaseLine, Vector2 baseInsertPoint, bool isHasSolidFill, out List<Vector2> leadLinePoints)
		{
			leadLinePoints = new List<Vector2>();
			var elevationMarkMoveMat = Matrix3.GetMove(new Vector2(), baseInsertPoint);
			int markHashCode = GetMarkHashCode(offsetDirKeyByQuadrant, leadLength, isHasLeandLine, isHasBaseLine, isHasSolidFill);
			// On a hit the pen colour and fill mode are restored from each entry, so the output
			// matches the first draw whatever pen the caller passed.
			if (markInfoCacheDic.ContainsKey(markHashCode))
			{
				var activedMarkGrips = new List<Vector2>();
				foreach (var info in markInfoCacheDic[markHashCode])
				{
					if (!info.CheckCacheInfoType(ElevationCacheInfoType.MarkText))
					{
						pen.Color = info.LcPaintColor;
						var canvsPoints = info.Points.Select(m => m.Clone()).ToList();
						canvsPoints.ForEach(p => p.ApplyMatrix3(elevationMarkMoveMat));
						// Filled entries are drawn as a closed polygon with stroke turned off.
						// Non-filled entries are drawn as polylines and also give back the grip
						// and lead-line points.
						if (info.IsHasSolidFill)
						{
							pen.IsStroke = false;
							var p = new Polygon2d();
							p.Points = canvsPoints.ToArray();
							canvas.DrawCurve(pen, p, (Matrix3)null);
						}
						else
						{
							canvas.DrawPointsLine(pen, canvsPoints.ToArray());
							if (info.CheckCacheInfoType(ElevationCacheInfoType.MarkLine))
							{
								activedMarkGrips = ListExt.Clone(canvsPoints);
							}
							if (info.CheckCacheInfoType(ElevationCacheInfoType.LeadLine))
							{
								leadLinePoints = ListExt.Clone(canvsPoints);
							}
						}
					}
				}
				return activedMarkGrips;
			}
			var markinfo = new List<ElevationCacheInfo>();
			// The base line and lead line are computed from the untransformed first triangle point
			// together with elevationDir, and the triangle itself is rotated below. All three
			// parts are therefore cached before the move to the insert point.
			var markPoints = LcDimElevation.CreateElevationMarkTriangle();
			if (isHasBaseLine)
			{
				pen.Color = new Color(0xf5f5f5);
				var baseLinePoints = LcDimElevation.CalcBaseLinePoint(markPoints[0], elevationDir);
				// The clone is cached before the points are translated in place on the next line.
				// Without it the cache would hold points already at this call's insert position.
				markinfo.Add(new ElevationCacheInfo(baseLinePoints.Select(p => p.Clone()).ToList(),
					pen.Color, ElevationCacheInfoType.BaseLine));
				baseLinePoints.ForEach(p => p.ApplyMatrix3(elevationMarkMoveMat));
				canvas.DrawPointsLine(pen, baseLinePoints.ToArray());
			}
			// A lead line exists only for non-filled marks, which matches the property setter that
			// clears the lead line when solid fill is turned on.
			if (!isHasSolidFill)
			{
				pen.Color = new Color(0xf5f5f5);
				leadLinePoints = LcDimElevation.CalcLendLinePoint(markPoints[0], elevationDir,
					leadLength, isHasLeandLine);
				markinfo.Add(new ElevationCacheInfo(leadLinePoints.Select(p => p.Clone()).ToList(),
					pen.Color, ElevationCacheInfoType.LeadLine));
				leadLinePoints.ForEach(p => p.ApplyMatrix3(elevationMarkMoveMat));
				canvas.DrawPointsLine(pen, leadLinePoints.ToArray());
			}
			// Rotates each triangle point by the direction matrix while keeping markPoints
			// unchanged, so markPoints[0] stays valid for the lines above.
			var elevationMarkPoints = markPoints.Select(m => m.Clone().ApplyMatrix3(elevationDir)).ToList();
			if (isHasSolidFill)
			{

				pen.Color = Color.Green;
				// The filled triangle is cached as a closed four-point ring, with the first point
				// repeated. It is tagged so that cache hits draw it as a fill and grip lookups
				// skip it.
				markinfo.Add(new ElevationCacheInfo(
					new List<Vector2> { elevationMarkPoints[0].Clone(), elevationMarkPoints[1].Clone(), elevationMarkPoints[2].Clone(), elevationMarkPoints[0].Clone() },
					pen.Color, ElevationCacheInfoType.MarkLine, true));
				elevationMarkPoints.ForEach(p => p.ApplyMatrix3(elevationMarkMoveMat));
				pen.IsStroke = false;
				var polygon = new Polygon2d();
				polygon.Points = new Vector2[] { elevationMarkPoints[0], elevationMarkPoints[1], elevationMarkPoints[2], elevationMarkPoints[0] };
				canvas.DrawCurve(pen, polygon, (Matrix3)null);

			}
			else
			{
				pen.Color = new Color(0xf5f5f5);
				markinfo.Add(new ElevationCacheInfo(elevationMarkPoints.Select(p => p.Clone()).ToList(), pen.Color,
					ElevationCacheInfoType.MarkLine));
				elevationMarkPoints.ForEach(p => p.ApplyMatrix3(elevationMarkMoveMat));
				canvas.DrawPointsLine(pen, elevationMarkPoints.ToArray());
			}
			markInfoCacheDic.Add(markHashCode, markinfo);
			// Returns the triangle points translated to baseInsertPoint. This is the same shape as
			// the cache-hit return for non-filled marks.
			return elevationMarkPoints;
		}

		/// <summary>
		/// Builds the text pen for an element at the given position. The size is TextHeight times
		/// the active DimScale, for example 3.5 × 100 = 350.
		/// </summary>
		public LcTextPaint GetPaint(LcDimElevation lcDimElevation, Vector2 position)
		{
			var textPen = new LcTextPaint();
			textPen.Color = new Color().Set(lcDimElevation.GetDimTextColorValue());
			textPen.FontName = lcDimElevation.TextStyleName;
			textPen.FontName2 = lcDimElevation.TextStyleName;
			textPen.Size = lcDimElevation.TextHeight * docRt.Document.ActiveDimStyle.DimScale;
			textPen.WordSpace = 5;
			textPen.WidthFactor = 1;
			textPen.Position = position;
			textPen.Rotation = 0;
			return textPen;
		}

		public override void Draw(LcCanvas2d canvas, LcElement element, Vector2 offSet)
		{
			// Turns the offset into a translation and reuses the matrix overload.
			Draw(canvas, element, Matrix3.GetTranslate(offSet));
		}

		/// <summary>
		/// Draws a stored element through the shared mark and text caches. The matrix moves only
		/// the mark and text insert points, so the cached shapes are translated but never rotated
		/// or scaled by it.
		/// </summary>
		public override void Draw(LcCanvas2d canvas, LcElement element, Matrix3 matrix)
		{
			var dim = element as LcDimElevation;
			if (dim == null)
			{
				return;
			}
			var relativeQuadrant = LcDimElevation.GetRelativeQuadrant(dim.MarkInsertPoint, dim.SecondPoint);
			// When the mark point and the second point give no quadrant, the last preview quadrant
			// is used instead.
			relativeQuadrant = relativeQuadrant == 0 ? lastDimTextDirKey : relativeQuadrant;
			//标高标文字方向数据
			var ePoint = LcDimElevation.GetElevationDirection(relativeQuadrant);
			//标高标记标高文字内容列表
			var contents = LcDimElevation.GetElevationContents(dim.MarkTextContent, dim.Accuracy, dim.ElevationAddBrackets, dim.RemarkAddBrackets, false);
			//标高标记引线长度
			var leadLength = LcDimElevation.GetMarkLeadLength(dim.TextStyleName, contents, docRt.Document.ActiveDimStyle.DimScale * dim.TextHeight);
			//鼠标拖拽移动数据转换
			if (dim.GripTextMoveBaseLinePoint != null)
			{
				// When a base-line grip exists, the lead length follows it. The conditional always
				// ends up with moveLength, so the length from the text layout is used only when
				// the element has no such grip.
				var moveLength = LcDimElevation.GetGripMoveEndLeadLength(dim.MarkInsertPoint, dim.GripTextMoveBaseLinePoint, Matrix3.Identity);
				leadLength = leadLength == moveLength ? leadLength : moveLength;
			}
			var baseInsertPoint = dim.MarkInsertPoint.Clone().ApplyMatrix3(matrix);
			// The lead length chosen above is part of both cache keys, so a dragged base line
			// yields new cached entries rather than reusing the default geometry.
			var activedMarkGrips = DrawMark(canvas, GetDrawPen(element, true), relativeQuadrant, ePoint, leadLength, dim.IsHasLeandLine, dim.IsHasBaseLine, baseInsertPoint, dim.IsHasSolidFill, out var textLeaderStartPoint);
			#region 标高标记标高文字缓存
			var textInsertPoint = dim.TextInsertPoint.Clone().ApplyMatrix3(matrix);
			// The pen Position is the transformed text insert point. DrawText adds its cached
			// offsets to it, so the text follows the matrix as the mark does.
			var txtPen = GetPaint(dim, textInsertPoint);
			DrawText(txtPen, canvas, leadLength, relativeQuadrant, ePoint, dim.MarkTextContent, dim.Accuracy, dim.ElevationAddBrackets,
			dim.RemarkAddBrackets, dim.ElevationTextIsAlignment, dim.TextStyleName, dim.TextHeight, dim.IsHasLeandLine, dim.IsHasSolidFill, dim.BaseLineDistanceCoefficient);


			#endregion
			// Drawing clears firstPoint. The creation loop is awaiting input at those moments, so
			// a redraw while the command runs also resets the preview anchor.
			firstPoint = null;
		}

		/// <summary>
		/// Always offers the mark insert grip, and adds the direction and text grips only when the
		/// element has those positions set. The grip names are the strings that SetDragGrip and
		/// DrawDragGrip switch on.
		/// </summary>
		public override ControlGrip[] GetControlGrips(LcElement element)
		{
			var mark = element as LcDimElevation;
			var grips = new List<ControlGrip>();
			var markGrip = new ControlGrip { Element = mark, Name = "MarkInsertPoint", Position = mark.MarkInsertPoint };
			grips.Add(markGrip);
			if (mark.GripElevationDirection != null)
			{
				grips.Add(new ControlGrip { Element = mark, Name = "ElevationDirection", Position = mark.GripElevationDirection });
			}
			if (mark.GripTextMoveBaseLinePoint != null)
			{
				grips.Add(new ControlGrip { Element = mark, Name = "TextMoveBaseLine", Position = mark.GripTextMoveBaseLinePoint });
			}
			if (mark.GripTextMovePosition != null)
			{
				grips.Add(new ControlGrip { Element = mark, Name = "TextMovePosition", Position = mark.GripTextMovePosition });
			}
			return grips.ToArray();
		}

		/// <summary>
		/// Creation preview, drawn while the command runs. It relies on inputer being set, which
		/// holds only between the start and the end of ExecCreate.
		/// </summary>
		public override void DrawAuxLines(LcCanvas2d canvas)
		{
			var p = inputer.InputP;
			int relativeQuadrant = 0;
			// Before the first point is picked, the mark follows the cursor with quadrant 0. Once
			// it is picked, the mark stays at firstPoint and the cursor sets the quadrant, which
			// is also stored as the fallback.
			if (firstPoint != null)
			{
				relativeQuadrant = LcDimElevation.GetRelativeQuadrant(firstPoint, p);
				relativeQuadrant = relativeQuadrant == 0 ? lastDimTextDirKey : relativeQuadrant;
				canvas.DrawLine(Constants.AuxOrangePaint, firstPoint, inputer.InputP, vportRt.UcsToWcsMatrix);
				p = firstPoint.Clone();
				lastDimTextDirKey = relativeQuadrant;
			}
			Matrix3 eMarkPoint = LcDimElevation.GetElevationDirection(relativeQuadrant);

			// The settings are parsed in the same way ExecCreate parses them, so the preview uses
			// the same cache keys as the element that will be created.
			bool.TryParse(DicElevationConfig["ElevationTextAlignment"], out bool textIsAlignment);
			var textStyleName = DicElevationConfig["TextStyleName"];
			var accuracy = DicElevationConfig["Accuracy"];
			double.TryParse(DicElevationConfig["TextHeight"], out var textHeight);
			bool.TryParse(DicElevationConfig["ElevationAddBrackets"], out var elevationAddBrackets);
			bool.TryParse(DicElevationConfig["RemarkAddBrackets"], out var remarkAddBrackets);
			bool.TryParse(DicElevationConfig["IsHasLeandLine"], out var isHasLeandLine);
			bool.TryParse(DicElevationConfig["IsHasSolidFill"], out var isHasSolidFill);
			bool.TryParse(DicElevationConfig["IsHasBaseLine"], out var isHasBaseLine);
			var markTextContent = DicElevationConfig["MarkTextContent"].ToString();
			var contents = LcDimElevation.GetElevationContents(markTextContent, accuracy, elevationAddBrackets, remarkAddBrackets, false);
			var leadLength = LcDimElevation.GetMarkLeadLength(textStyleName, contents, docRt.Document.ActiveDimStyle.DimScale * textHeight);
			ThreeJs4Net.LcPaint textLeaderPen = new ThreeJs4Net.LcPaint()
			{
				Color = Constants.TrimAuxPaint.Color,
				IsStroke = true,
			};
			// The preview shares the mark cache with real elements, so the entries it stores are
			// the ones SetGripInfo reads right after creation.
			DrawMark(canvas, textLeaderPen, relativeQuadrant, eMarkPoint, leadLength, isHasLeandLine, isHasBaseLine, p, isHasSolidFill, out var textLeaderStartPoint);
			var parameter = docRt.Document.ActiveDimStyle;
			var txtPen = new LcTextPaint()
			{
				Color = new Color(0xffffff),
				FontName = textStyleName,
				FontName2 = textStyleName,
				Size = textHeight * parameter.DimScale,
				WordSpace = 5,
				WidthFactor = 1,
				Position = p,
				Rotation = 0,
			};
			// The coefficient here is the constant 0.3 rather than a window setting, matching what
			// ExecCreate puts on new elements.
			DrawText(txtPen, canvas, leadLength, relativeQuadrant, eMarkPoint, markTextContent, accuracy, elevationAddBrackets, remarkAddBrackets,
			textIsAlignment, textStyleName, textHeight, isHasLeandLine, isHasSolidFill, 0.3);
		}

		/// <summary>
		/// Called repeatedly during a drag. Calls that are not final only record the grip name and
		/// the latest position for the preview. The final call applies the recorded position, using
		/// the name stored on earlier calls and not grip.Name.
		/// </summary>
		public override void SetDragGrip(LcElement element, ControlGrip grip, Vector2 position, bool isEnd)
		{
			_LcDimElevation = element as LcDimElevation;
			if (isEnd == false)
			{
				lcDimElevationgGripName = grip.Name;
				gripMovePosition = position;
				IsChange = true;
			}
			else
			{
				IsChange = false;
				if (lcDimElevationgGripName == "MarkInsertPoint")
				{
					// Moves the whole element by the distance from the current mark point to the
					// drop point. No grip recomputation follows in this branch.
					_LcDimElevation.Move(_LcDimElevation.MarkInsertPoint, gripMovePosition);
					return;
				}
				else if (lcDimElevationgGripName == "ElevationDirection")
				{
					var Mat = Matrix3.GetMove(_LcDimElevation.GripElevationDirection, gripMovePosition);
					// The new second point sets the direction. SetGripInfo then recomputes the
					// grips, and the direction grip it returns is stored back on the element.
					_LcDimElevation.SetProps((LcDimElevation.PN_SecondPoint, gripMovePosition));
					SetGripInfo(_LcDimElevation, out var newelD);
					_LcDimElevation.SetProps((LcDimElevation.PN_GripElevationDirection, newelD));
				}
				else if (lcDimElevationgGripName == "TextMoveBaseLine")
				{
					var newPoint = gripMovePosition.Clone();
					// The base-line grip keeps its Y value, so it slides only horizontally. For
					// example, grip (10,5) dragged to (14,9) gives newPoint (14,5) and a shift of
					// (4,0).
					newPoint.Y = _LcDimElevation.GripTextMoveBaseLinePoint.Y;
					var Mat = Matrix3.GetMove(_LcDimElevation.GripTextMoveBaseLinePoint, newPoint);
					// The text-move grip takes the raw drop point, for example (14,9), while the
					// base-line grip moves by the horizontal shift only.
					_LcDimElevation.SetProps((LcDimElevation.PN_GripTextMovePosition, gripMovePosition));
					_LcDimElevation.SetProps((LcDimElevation.PN_GripTextMoveBaseLinePoint, _LcDimElevation.GripTextMoveBaseLinePoint.Clone().ApplyMatrix3(Mat)));
				}
				else if (lcDimElevationgGripName == "TextMovePosition")
				{
					// The shift is taken before GripTextMovePosition changes. The text insert
					// point then moves by the same amount, for example grip (0,0) to (3,2) moves
					// text (5,5) to (8,7).
					var Mat = Matrix3.GetMove(_LcDimElevation.GripTextMovePosition, gripMovePosition);
					_LcDimElevation.SetProps((LcDimElevation.PN_GripTextMovePosition, gripMovePosition));
					_LcDimElevation.SetProps((LcDimElevation.PN_TextInsertPoint, _LcDimElevation.TextInsertPoint.Clone().ApplyMatrix3(Mat)));
				}
			}
		}

		/// <summary>
		/// Draws the drag preview for the grip recorded by SetDragGrip. Each branch draws a guide
		/// line from the grip to the cursor and then a transformed copy of the element.
		/// </summary>
		public override void DrawDragGrip(LcCanvas2d canvas)
		{
			if (_LcDimElevation == null)
			{
				return;
			}
			if (IsChange == true)
			{
				if (lcDimElevationgGripName == "MarkInsertPoint")
				{
					canvas.DrawLine(Constants.AuxOrangePaint, _LcDimElevation.MarkInsertPoint, gripMovePosition, vportRt.UcsToWcsMatrix);
					Matrix3 matrix = Matrix3.GetMove(_LcDimElevation.MarkInsertPoint, gripMovePosition);
					// Both mark and text are translated, matching the move applied when the drag
					// ends.
					DragDraw(canvas, _LcDimElevation, matrix, true, true);
				}
				else if (lcDimElevationgGripName == "TextMovePosition")
				{
					canvas.DrawLine(Constants.AuxOrangePaint, _LcDimElevation.GripTextMovePosition, gripMovePosition, vportRt.UcsToWcsMatrix);
					Matrix3 matrix = Matrix3.GetMove(_LcDimElevation.GripTextMovePosition, gripMovePosition);
					// Only the text is redrawn, shifted by the cursor's offset from the text grip.
					DragDraw(canvas, _LcDimElevation, matrix, false, true);
				}
				else if (lcDimElevationgGripName == "TextMoveBaseLine")
				{
					canvas.DrawLine(Constants.AuxOrangePaint, _LcDimElevation.GripTextMoveBaseLinePoint, gripMovePosition, vportRt.UcsToWcsMatrix);
					// The same horizontal-only constraint as on commit is shown with a second
					// guide line. The text moves by the X offset alone, and the mark is not
					// redrawn.
					var newPoint = new Vector2(gripMovePosition.X, _LcDimElevation.GripTextMoveBaseLinePoint.Y);
					canvas.DrawLine(Constants.TrimAuxPaint, _LcDimElevation.GripTextMoveBaseLinePoint, newPoint, vportRt.UcsToWcsMatrix);
					Matrix3 matrix = Matrix3.GetMove(_LcDimElevation.GripTextMoveBaseLinePoint, newPoint);
					DragDraw(canvas, _LcDimElevation, matrix, false, true);
				}
				else if (lcDimElevationgGripName == "ElevationDirection")
				{
					canvas.DrawLine(Constants.AuxOrangePaint, _LcDimElevation.GripElevationDirection, gripMovePosition, vportRt.UcsToWcsMatrix);
					Matrix3 matrix = Matrix3.GetMove(_LcDimElevation.MarkInsertPoint, gripMovePosition);

					// No translation is applied. The cursor is passed as the second point instead,
					// so the quadrant and direction are recomputed live.
					DragDraw(canvas, _LcDimElevation, Matrix3.Identity, true, true, gripMovePosition);
				}
			}
		}

		/// <summary>
		/// Hides the base DragDraw. It draws the element with its insert points moved by matrix, an
		/// optional replacement second point, and separate switches for drawing the mark and the
		/// text.
		/// </summary>
		public new void DragDraw(LcCanvas2d canvas, LcElement element, Matrix3 matrix, bool isDrawMark, bool isDrawText, Vector2 secondPoint = null)
		{
			var dim = element as LcDimElevation;
			if (dim == null)
			{
				return;
			}
			secondPoint = secondPoint == null ? dim.SecondPoint : secondPoint;
			var relativeQuadrant = LcDimElevation.GetRelativeQuadrant(dim.MarkInsertPoint, secondPoint);
			relativeQuadrant = relativeQuadrant == 0 ? lastDimTextDirKey : relativeQuadrant;
			//标高标文字方向数据
			var ePoint = LcDimElevation.GetElevationDirection(relativeQuadrant);
			//标高标记标高文字内容列表
			var contents = LcDimElevation.GetElevationContents(dim.MarkTextContent, dim.Accuracy, dim.ElevationAddBrackets, dim.RemarkAddBrackets, false);
			//标高标记引线长度
			var leadLength = LcDimElevation.GetMarkLeadLength(dim.TextStyleName, contents, docRt.Document.ActiveDimStyle.DimScale * dim.TextHeight);

			var baseInsert = dim.MarkInsertPoint.Clone().ApplyMatrix3(matrix);
			if (dim.GripTextMoveBaseLinePoint != null)
			{
				// The grip-based lead length is measured from the moved mark point with the same
				// matrix. The conditional always gives moveLength.
				var moveLength = LcDimElevation.GetGripMoveEndLeadLength(baseInsert, dim.GripTextMoveBaseLinePoint, matrix);
				leadLength = leadLength == moveLength ? leadLength : moveLength;
			}

			if (isDrawMark)
			{
				LcPaint pen = GetDrawPen(element, true);
				DrawMark(canvas, pen, relativeQuadrant, ePoint, leadLength, dim.IsHasLeandLine, dim.IsHasBaseLine, baseInsert, dim.IsHasSolidFill, out var textLeaderStartPoint);
			}
			if (isDrawText)
			{
				var textInsert = dim.TextInsertPoint.Clone().ApplyMatrix3(matrix);
				var paint = GetPaint(dim, textInsert);
				DrawText(paint, canvas, leadLength, relativeQuadrant, ePoint, dim.MarkTextContent, dim.Accuracy, dim.ElevationAddBrackets,
			dim.RemarkAddBrackets, dim.ElevationTextIsAlignment, dim.TextStyleName, dim.TextHeight, dim.IsHasLeandLine, dim.IsHasSolidFill, dim.BaseLineDistanceCoefficient);

			}
			// As in Draw, it clears firstPoint.
			firstPoint = null;

		}

		/// <summary>
		/// Property-panel bindings for the element. Each Getter and Setter casts its argument to
		/// LcDimElevation, and the yes/no options are stored as booleans by comparing against the
		/// first option string.
		/// </summary>
		public override List<PropertyObserver> GetPropertyObservers()
		{
			return new List<PropertyObserver>()
			{
				new PropertyObserver(){
					 Name = "Content",
					 DisplayName="内容",
					 CategoryName="Text",
					 CategoryDisplayName="文字",
					 Getter=ele=>(ele as LcDimElevation).MarkTextContent,
					 Setter=(ele,value)=>(ele as LcDimElevation).MarkTextContent=value.ToString()
				},
					new PropertyObserver(){
					 Name = "TextStyle",
					 DisplayName="文字样式",
					 CategoryName="Text",
					 CategoryDisplayName="文字",
					 PropType=PropertyType.Array,
					 Source=ele=> ele.Document.TextStyles.textStylesByName.Keys.ToArray() ,
					 Getter=ele=>(ele as LcDimElevation).TextStyleName,
					 Setter=(ele,value)=>(ele as LcDimElevation).TextStyleName=value.ToString()
				},
				new PropertyObserver(){
					 Name = "Accuracy",
					 DisplayName="精度",
					 CategoryName="Text",
					 CategoryDisplayName="文字",
					 PropType=PropertyType.Array,
					 Source=ele=> new string[] {"0.00","0.000"},
					 Getter=ele=>(ele as LcDimElevation).Accuracy,
					 Setter=(ele,value)=>(ele as LcDimElevation).Accuracy=value.ToString()
				},
				new PropertyObserver(){
					 Name = "TextColor",
					 DisplayName="文字颜色",
					 CategoryName="Text",
					 CategoryDisplayName="文字",
					 PropType=PropertyType.Array,
					 Source=ele=>ValueFrom.ColorList.Keys.ToArray(),
					 Getter=ele=>ValueFrom.ColorList.FirstOrDefault(c=>c.Value==(ele as LcDimElevation).TextColor).Key,
					 Setter=(ele,value)=>(ele as LcDimElevation).TextColor=ValueFrom.ColorList[(string)value]
				},
				new PropertyObserver(){
					 Name = "BaseLineDistanceCoefficient",
					 DisplayName="距基线系数",
					 CategoryName="Exterior",
					 CategoryDisplayName="外观",
					 Getter=ele=>(ele as LcDimElevation).BaseLineDistanceCoefficient,
					 Setter=(ele,value)=>(ele as LcDimElevation).BaseLineDistanceCoefficient=double.Parse(value.ToString())
				},
				new PropertyObserver(){
					 Name = "IsHasBaseLine",
					 DisplayName="基线",
					 CategoryName="Exterior",
					 CategoryDisplayName="外观",
					 PropType=PropertyType.Array,
					 Source=ele=> new string[] {"是","否"},
					 Getter=ele=>(ele as LcDimElevation).IsHasBaseLine==true?"是":"否",
					 Setter=(ele,value)=>(ele as LcDimElevation).IsHasBaseLine= value.ToString()=="是"?true:false
				},
				new PropertyObserver(){
					 Name = "IsHasLeandLine",
					 DisplayName="引线",
					 CategoryName="Exterior",
					 CategoryDisplayName="外观",
					 PropType=PropertyType.Array,
					 Source=ele=> new string[] {"是","否"},
					 Getter=ele=>(ele as LcDimElevation).IsHasLeandLine==true?"是":"否",
					 Setter=(ele,value)=>(ele as LcDimElevation).IsHasLeandLine= value.ToString()=="是"?true:false
				},
				new PropertyObserver(){
					 Name = "IsHasSolidFill",
					 DisplayName="实心填充",
					 CategoryName="Exterior",
					 CategoryDisplayName="外观",
					 PropType=PropertyType.Array,
					 Source=ele=> new string[] {"是","否"},
					 Getter=ele=>(ele as LcDimElevation).IsHasSolidFill==true?"是":"否",
					 Setter=(ele,value)=>
					 {
						 // Selecting the first option enables fill and turns off the lead line and
						 // the base line, since DrawMark draws no lead line for filled marks.
						 // Selecting the other option only clears fill and leaves both lines off
						 // until they are set again.
						 var element = ele as LcDimElevation;
						 if (value.ToString() == "是")
						 {
							 element.IsHasSolidFill = true;
							 element.IsHasLeandLine = false;
							 element.IsHasBaseLine = false;
						 }
						 else
						 {
							 element.IsHasSolidFill = false;
						 }
					 }
				},
			};
		}
	}
}
