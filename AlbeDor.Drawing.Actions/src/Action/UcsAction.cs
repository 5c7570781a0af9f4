/*
 * Runs three viewport commands: UCS builds a user coordinate system from three picked points, WCS
 * passes null to the viewport's SetUcs, and Plan calls the viewport's Plan. UCS asks the point
 * inputer for an origin, an X-axis point and a Y-side point in turn and stores each result in a
 * field. DrawTemp reads those same fields on every redraw, so the preview moves from an
 * origin-only phase, to origin plus X, to full axes as the fields fill. After the third point the
 * UCS gets a unique name, is initialized against the document, added to its UCS list and set on
 * the viewport. StartAction registers this object as the viewport's create drawer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ThreeJs4Net;
using AlbeDor.Drawing;
using AlbeDor.MathLib;
using AlbeDor.Core;
using AlbeDor.Runtime;

namespace AlbeDor.Drawing.Actions.Action
{
    /// <summary>
    /// 创建坐标系类，包括UCS、WCS
    /// </summary>
    class UcsAction : ViewPortRtAction, ICreateDrawer
    {
        PointInputer _pointInputer;
        LcCreateMethod _createMethod;
        /// <summary>
        /// Single create method with three prompt steps; ExcuteCreate indexes Steps 0 to 2
        /// directly, so the order here is the order of the prompts.
        /// </summary>
        static LcCreateMethod[] CreateMethods { get; set; } = new LcCreateMethod[] 
        {
            new LcCreateMethod() 
            { 
                Name = "创建UCS",
                Description = "创建UCS",
                Steps = new LcCreateStep[] 
                { 
                    new LcCreateStep() { Name = "Step0", Options = "指定原点:" }, 
                    new LcCreateStep() { Name = "Step1", Options = "指定X轴:" },
                    new LcCreateStep() { Name = "Step2", Options = "指定Y轴" }
                }
            }
        };
        LcCreateStep _currentStep;
        /// <summary>
        /// These three stay null until their step finishes; DrawTemp tests them for null to tell
        /// which step is in progress.
        /// </summary>
        Vector2 _origin;
        Vector2 _xVector;
        Vector2 _yVector;
        public LcTextPaint DefaultTTF;
        public LcTextPaint DefaultSHX;
        public UcsAction(IDocumentEditor docEditor) : base(docEditor) 
        {
            DefaultTTF = new ThreeJs4Net.LcTextPaint()
            {
                Color = new AlbeDor.MathLib.Color(0xffffff, -1, -1),
                FontName = "仿宋",
                FontName2 = "仿宋",
                Size = 10,
                WordSpace = 3,
            };
            DefaultSHX = new ThreeJs4Net.LcTextPaint()
            {
                Color = new AlbeDor.MathLib.Color(0xffffff, -1, -1),
                FontName = "complex.shx",
                FontName2 = "hztxt.shx",
                Size = 10,
                WordSpace = 3,
            };
        }
        const string WCSKey = "WCS";
        const string PlanKey = "Plan";
        const string UCSKey = "UCS";
        /// <summary>
        /// Being async void, callers cannot await completion; any cancel or null point jumps to
        /// endCmd, which still cancels, clears the fields and ends the action.
        /// </summary>
        public async void ExcuteCreate(string[] args)
        {
            this.currExcuteName = UCSKey;
            this.StartAction();
            _pointInputer = new PointInputer(docEditor);
            _createMethod = CreateMethods[0];
            commandCtrl.Prompt(_createMethod.Description);
            //要求输入点,直到全部结束
            _currentStep = _createMethod.Steps[0];  // Step0
            var result = await _pointInputer.Execute(_currentStep.Options);  // 指定原点
            if (result.IsCancelled || result.ValueX == null)
                goto endCmd;
            _origin = result.ValueX as Vector2;

            _currentStep = _createMethod.Steps[1];  // Step1
            result = await _pointInputer.Execute(_currentStep.Options);  // 指定X轴
            if (result.IsCancelled || result.ValueX == null)
                goto endCmd;
            // Only the direction from the origin to the second point is kept, not its distance.
            _xVector = (result.ValueX as Vector2 - _origin).Normalize();

            _currentStep = _createMethod.Steps[2];  // Step2
            result = await _pointInputer.Execute(_currentStep.Options);  // 指定Y轴
            if (result.IsCancelled || result.ValueX == null)
                goto endCmd;
            // The third point only chooses which side of the X axis Y lies on; Y is X turned by
            // plus or minus 90 degrees.
            _yVector = GetYDir(result.ValueX as Vector2, _xVector);

            var ucs = new LcUCS().Set(_origin, _xVector, _yVector);
            ucs.Name = GetDefaultName();
            ucs.Initilize(
                docRt.Document
                );
            docRt.Document.UCSs.Add(ucs);
            vportRt.SetUcs(ucs, true);

        endCmd:
            Cancel();
            // Clearing these sends DrawTemp back to its no-origin branch if it draws again.
            _origin = null;
            _xVector = null;
            _yVector = null;
            EndAction();
        }

        /// <summary>
        /// Picks the first unused name of the form 未命名 plus a counter; with 未命名0 and 未命名1 taken it
        /// returns 未命名2.
        /// </summary>
        private string GetDefaultName()
        {
            var defaultName = "未命名";
            int i = 0;
            var name = defaultName + i;
            while (this.docRt.Document.UCSs.ToArray().Any(u => u.Name == name))
            {
                name = defaultName + (++i);
            }
            return name;
        }

        public void WCS(string[] args) 
        {
            this.currExcuteName = WCSKey;
            this.StartAction();
            vportRt.SetUcs(null,true);
            this.EndAction();
        }

        public void Plan(string[] args)
        {
            this.currExcuteName = PlanKey;
            this.StartAction();
            vportRt.Plan();
            this.EndAction();
        }

        /// <summary>
        /// The sign of the 2D cross product tells which side of X the picked point is on; with xDir
        /// (1,0) and offset (3,-2) the cross is -2, so (0,1) flips to (0,-1). A point on the X line
        /// gives sign 0 and a zero vector.
        /// </summary>
        Vector2 GetYDir(Vector2 selPos, Vector2 xDir)
        {
            var crossSign = Math.Sign(xDir.Cross(selPos - _origin));
            var tmpDir = new Vector2(-xDir.Y, xDir.X);
            return tmpDir.MultiplyScalar(crossSign);
        }

        public override void StartAction()
        {
            base.StartAction();
            vportRt.SetCreateDrawer(this);
        }

        public override void EndAction()
        {
            vportRt.SetTransformDrawer(null);
            if (this.docRt.Action.SelectedElements.Count > 0)
            {
                vportRt.ClearElementGrips();
                this.docRt.Action.ClearSelects();
            }
            base.EndAction();
        }

        public void DrawAuxLines(LcCanvas2d canvas)
        {
            
        }

        public void DrawTemp(LcCanvas2d canvas)
        {
            if (currExcuteName != UCSKey)
                return;

            // 100 screen units are turned into world units, so the preview axes keep one on-screen
            // size at any zoom; the label size is scaled the same way.
            var length = 100.0;
            var scrBrushLength = canvas.ScrToWcsScale * length;
            DefaultSHX.Size = canvas.ScrToWcsScale * 10;
            Vector2 currOrigin;
            Vector2 xDir, yDir;
            // No origin yet follows the cursor with world X and Y; after the origin, X follows the
            // cursor; after X, only the Y side follows it.
            if (_origin == null)
            {
                currOrigin = _pointInputer.InputP;
                xDir = Vector2.UnitX;
                yDir = Vector2.UnitY;
            }
            else
            {
                currOrigin = _origin;
                if (_xVector == null)
                {
                    xDir = (_pointInputer.InputP - _origin).Normalize();
                    yDir = new Vector2(-xDir.Y, xDir.X);
                }
                else
                {
                    xDir = _xVector;
                    yDir = GetYDir(_pointInputer.InputP, xDir);
                }
            }
            canvas.DrawLine(LcPaint.Default, currOrigin, (currOrigin.Clone()).AddScaledVector(xDir, scrBrushLength));
            canvas.DrawLine(LcPaint.Default, currOrigin, (currOrigin.Clone()).AddScaledVector(yDir, scrBrushLength));
            // Composed as rotation, then move to the origin, then a shift along the axis, so each
            // label sits at the tip of its axis line.
            var translateMat3 = new Matrix3().MakeTranslation(currOrigin.X, currOrigin.Y);
            var xDirMat3 = new Matrix3().MakeRotation(xDir.Angle());
            xDirMat3.Premultiply(translateMat3);
            xDirMat3.Translate(xDir.X * scrBrushLength, xDir.Y * scrBrushLength);
            List<Box3> textBoxes;
            canvas.DrawText(DefaultSHX, "X", xDirMat3, out textBoxes);
            var yDirMat3 = new Matrix3().MakeRotation(xDir.Angle());
            yDirMat3.Premultiply(translateMat3);
            yDirMat3.Translate(yDir.X * scrBrushLength, yDir.Y * scrBrushLength);
            canvas.DrawText(DefaultSHX, "Y", yDirMat3, out textBoxes);
        }
    }
}
