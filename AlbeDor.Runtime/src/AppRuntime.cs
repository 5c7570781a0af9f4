/*
 * Holds process-wide static state for the CAD application: the app, the UI system, the active main
 * UI and the preferences. It also exposes static events that let other modules react to startup,
 * building creation and layout ratio changes. InitUiSystem only stores the UI system. Initilize
 * stores the app and main UI, installs the snap-object handler and then raises UIInitilized, so
 * subscribers can already read App and ActiveMainUI. CreateBuildings and ChangeLayoutRatios only
 * pass their arguments to their events and do nothing when no handler is attached.
 */
using AlbeDor.Core;
using AlbeDor.Diagnostics.Facade;
using AlbeDor.MathLib;
using AlbeDor.Runtime.Diagnostics;
using AlbeDor.Runtime.Interface;
using System;

namespace AlbeDor.Runtime
{
    /// <summary>
    /// 初始化事件相关参数
    /// </summary>
    public class AppInitilizedEventArgs : EventArgs
    {
        public string[] Args;
    }
    /// <summary>
    /// CAD应用程序运行时系统
    /// </summary>
    public sealed class AppRuntime
    {
        public static bool IsClosing;

        /// <summary>
        /// CAD应用程序
        /// </summary>
        public static IApp App { get; internal set; }


        /// <summary>
        /// UI系统
        /// </summary>
        public static IUISystem UISystem { get; internal set; }


        // <summary>
        /// 主界面
        /// </summary>
        public static IMainUI ActiveMainUI { get;internal set; }


        public static bool FirstChanceExceptionLogEnabled = false;//默认不开启第一次异常的捕获
        public static Preferences Preferences { get;} = new Preferences();

        /// <summary>
        /// UI初始化事件
        /// </summary>
        public static event EventHandler UIInitilized;

        /// <summary>
        /// 初始化事件
        /// </summary>
        public static void InitUiSystem(IUISystem uiSystem)
        {
            UISystem = uiSystem;
        }
        /// <summary>
        /// 初始化事件
        /// </summary>
        public static void Initilize(IApp app,IMainUI mainUI, string[] args)
        {
            // Both are assigned before UIInitilized fires. Handlers receive the app as sender and
            // the startup arguments in AppInitilizedEventArgs.
            App = app;
            ActiveMainUI = mainUI;

            // Snap-point lookup for model objects now goes through SnapObjectHandler below.
            SnapObject.GetModelSnapObjectsHandler = SnapObjectHandler;

            UIInitilized?.Invoke(app,new AppInitilizedEventArgs()
             {
                 Args =args
             });
        }

        //顺便控制布局
        public ILayOut LayOut { get; set; }

        /// <summary>
        /// 捕获图元action的附着点
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        private static SnapObject[] SnapObjectHandler(ModelObject model)
        {
            // Only a ModelNode whose 3D element carries an IElement3dAction yields snap objects.
            // Any other object, or a node with a null Element3d, gets null.
            if (model is ModelNode mn)
                if ((mn.Element3d?.Rt3DAction) is IElement3dAction eleAction)
                    return eleAction.GetSnapObjs(model);
            return default;
        }

       

        /// <summary>
        /// Raised with the previous document first and the new one second.
        /// </summary>
        public static event Action<LcDocument, LcDocument> CreateBuildingsEvent;

        public static void CreateBuildings(LcDocument preDocument, LcDocument document)
        {
            CreateBuildingsEvent?.Invoke(preDocument, document);
        }

        public static event Action<double> ChangeLayoutRatio;
        //DocumentRuntime中，切换视图范围是同样的比例
        /// <summary>
        /// 切换布局范围
        /// </summary>
        /// <param name="text"></param>
        public static void ChangeLayoutRatios(double text)
        {
            ChangeLayoutRatio?.Invoke(text);
        }

    }
}
