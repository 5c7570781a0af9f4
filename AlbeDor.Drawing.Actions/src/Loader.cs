/*
 * Runs the static Initilize or Initialize method of a fixed list of action classes, one after
 * another. Partway through, it stores a new ComponentInstance2dAction in
 * LcDocument.Com2dActionDefault. Loader itself holds no fields and returns nothing, so every
 * effect comes from those static methods and from the LcDocument assignment. The calls take no
 * arguments and are made in the listed order.
 */
using AlbeDor.Core;
using AlbeDor.Drawing.Actions.Action;
using AlbeDor.Drawing.Actions.DimActions;
using AlbeDor.Drawing.Actions.Table;

namespace AlbeDor.Drawing.Actions
{
    public class Loader
    {
        /// <summary>
        /// Static and stateless. Calling it again repeats every call below, including creating
        /// another default 2D component action.
        /// </summary>
        public static void Initilize()
        {

            //绘图命令
            LineAction.Initilize();
            ArcAction.Initilize();
            CircleAction.Initilize();
            EllipseAction.Initilize();
            RayAction.Initilize();
            XLineAction.Initilize();
            SolidAction.Initilize();
            BlockRefAction.Initilize();
            ViewRefAction.Initilize();
            XrefRefAction.Initilize();
            PolyLineAction.Initilize();
            TextAction.Initilize();
            MTextAction.Initilize();
            GroupAction.Initilize();
            TableAction.Initilize();
            DoorWindowTableAction.Initilize();
            BlockGroupAction.Initilize();
            CompositeAction.Initilize(); 
            DimAlignedAction.Initilize();
            DimPointByPointAction.Initilize();
            DimPointIndexAction.Initilize();
            DimTextIndexAction.Initilize();
            DimAxisAction.Initilize();
            DimSectIndexAction.Initilize();
            DimSectIonAction.Initilize();
            DimLeaderAction.Initilize();
            DimCompassAction.Initilize();
            DimArrowAction.Initilize();
            DimRotatedAction.Initilize();
            DimAngularAction.Initilize();
            DimArcAction.Initilize();
            DimJoggedActio.Initilize();
            DimDiameterAction.Initilize();
            DimRadiusAction.Initilize();
            DimOrdinateAction.Initilize();
            DimElevationAction.Initilize();
            DetailIndicatorAction.Initilize();
            DetailViewFrameAction.Initilize();
            LocalDetailViewFrameAction.Initilize();
            AxisLineAction.Initilize();
            DrawingFrameAction.Initilize();
            BasePointAction.Initilize();
            RasterImageAction.Initilize();
            HatchAction.Initilize();
            SpLineAction.Initilize();
            LayoutViewportAction.Initilize();
            WipeOutAction.Initilize();
            ComponentInstance2dAction.Initilize();
            ArraysAction.Initilize();
            DirectComponentAction.Initilize();
            PointAction.Initilize();
            MLeaderAction.Initilize();
            AttributeDefinitionAction.Initilize();
            // This class and several below expose Initialize, spelled differently from the
            // Initilize used above. A rename must keep each call matching its own class.
            VoidElementAction.Initialize();

            //设置默认的2D构件绘制命令
           LcDocument.Com2dActionDefault = new ComponentInstance2dAction();

            // The default is assigned after ComponentInstance2dAction.Initilize has run and before
            // the remaining classes below are initialised. It uses a parameterless constructor
            // rather than an IDocumentEditor.
            MassAction.Initialize();
            LcViewElementAction.Initilize();
            DoorWindowDefAction.Initilize();
            ProfileRefAction.Initilize();
            ViewProxyAction.Initilize();
            GroupViewAction.Initilize();
            StrechReferenceEdgeAction.Initialize();
            StretchDomainAction.Initialize();
            StretchDomainGroupAction.Initialize();
        }

    }
}
