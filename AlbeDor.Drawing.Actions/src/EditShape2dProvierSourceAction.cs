/*
 * Builds a component definition from the first component instance in the active element set. It
 * looks up the Shape2dProviderSource whose Name matches the instance's ShapeName, and a message
 * box ends the command if either is absent. One plotter holds that source's stretch-domain
 * entities, transformed by the instance matrix. A second plotter wraps the instance's
 * DrilledHoles, after a circle subject and a clip outline taken from the same entities are added.
 * Both plotters go into a LcComponentDef that is added to the document, and then the instance's
 * canvas block is refreshed.
 */
using System.Collections.Generic;
using System.Linq;
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Drawing;
using AlbeDor.MathLib;
using AlbeDor.Runtime;



namespace AlbeDor.Drawing.Actions
{
    public class EditShape2dProvierSourceAction:ElementAction
    {
        public EditShape2dProvierSourceAction(IDocumentEditor docEditor) : base(docEditor)
        {
            commandCtrl.WriteInfo("命令：" + " EditShape2dProvierSourceAction");
        }
        public async void Exec(string[] args)
        {
            var firstWinDoor =vportRt.ActiveElementSet.GetAllElements().FirstOrDefault(p => p is LcComponentInstance)as LcComponentInstance;
            if (firstWinDoor == null)
            {
                MessageBox.Show("没有构建模型");
                return;
            }
            // Uses a null-conditional on Name because the provider list may hold null entries.
            Shape2dProviderSource  wallProvider = this.document.GetShape2DProvider_source().FirstOrDefault(p => p?.Name == firstWinDoor.ShapeName);
            if (wallProvider == null)
            {
                MessageBox.Show("没有墙面轮廓线");
                return;
            }

            List<LcElement> lcElements = new List<LcElement>();
            var _wallPlotter = new Plotter2d();
            {
                // Denormalize turns the grouped stretch-domain result into concrete entities, and
                // the instance's Matrix places them where the instance sits.
                _wallPlotter.MultiEntitySource.Items.AddRange(StretchAction.GetStretchDomainGroup(wallProvider.PlotterSource.GetAllEntities()).Denormalize().Entities);
                (_wallPlotter.MultiEntitySource as  MultiEntitySource).Matrix =  firstWinDoor.Matrix;
            }

            lcElements.Add(_wallPlotter);


            // The plotters below are added to the instance's own DrilledHoles object, so they
            // change it in place.
            var DrilledHoles = firstWinDoor.DrilledHoles;
            {
                var subjectPlotter = new Plotter2d(true);
                // The circle is centred 1950 units above the instance Location, with radius 80.
                subjectPlotter.MultiEntitySource.Items.Add(new CircleSource() { Radius = 80d, CenterPoint = firstWinDoor.Location.Clone().Add(new Vector2(0, 1950)) });
                DrilledHoles.AddSubjectOuterPlotter(subjectPlotter);
            }

            {
                var plotter = new Plotter2d(true);
                // The clip outline is built from the same entities and matrix as the first
                // plotter.
                plotter.MultiEntitySource.Items.AddRange(StretchAction.GetStretchDomainGroup(wallProvider.PlotterSource.GetAllEntities()).Denormalize().Entities);
                (plotter.MultiEntitySource as  MultiEntitySource).Matrix =  firstWinDoor.Matrix;
                DrilledHoles.AddClipOuterPlotter(plotter);
            }
   

            var _DrilledHolesPlotter = new Plotter2d();
            {
                _DrilledHolesPlotter.MultiEntitySource.Items.Add(DrilledHoles);

                // The affine source points back to the multi-entity source as its Parent and
                // shifts it by (0, 5000).
                _DrilledHolesPlotter.AffineEntitySource = new DrilledHolesXMatrixed()
                {
                    Parent = _DrilledHolesPlotter.MultiEntitySource,
                    Matrix = Matrix3.GetTranslate(0, 5000)
                };
            }
            lcElements.Add(_DrilledHolesPlotter);
  
           
            var compGroup = new LcComponentDef(docEditor.GetHandle3d(), "test10101", lcElements, firstWinDoor.Dim);
            // The drilled-holes plotter is used as the definition's ImagePlotter as well as being
            // one of its elements.
            compGroup.ImagePlotter = _DrilledHolesPlotter;
            document.AddComponentDef(compGroup);

            vportRt.ActiveElementSet.UpdateCanvasBlock(firstWinDoor);
        }
    }
}
