/*
 * Carries the per-view state that projection builders share: the building, the view definition and
 * the prepared meshes. ViewType and HatchScale are read through ViewDef, so ViewDef must be set
 * before either is used.
 */
using System;
using System.Collections.Generic;
using ThreeJs4Net;
using AlbeDor.MathLib;
using System.Drawing.Drawing2D;
using AlbeDor.Core;
using AlbeDor.Core.Elements;

using RPoint = AlbeDor.MathLib.Vector2;
using RRectangle = AlbeDor.MathLib.Box2;
using AlbeDor.Compatibility;

namespace AlbeDor.Runtime
{
    public sealed class ViewBuildContext
    {
        public LcBuilding Building { get; set; }
        public LcViewDef ViewDef { get; set; }
        public string ViewType => ViewDef.ViewTypeName;
        public ModelSite BuildingGrp { get; set; }
        public int HatchScale => ViewDef.ViewScale;
        public ViewCreatorBLSet ViewCreatorBLSet { get; set; }
        /// <summary>
        /// Model nodes paired with their meshes. Section branches union the bounding boxes of these
        /// meshes into the initial clip range.
        /// </summary>
        public List<(ModelNode modelObj, Mesh[] meshes)> PrepareMeshes;
        public Func<WorkPlane, string, ListEx<Polygon>> GetLevelGrid { get; set; }
    }
}
