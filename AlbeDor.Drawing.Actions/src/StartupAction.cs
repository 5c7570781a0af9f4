/*
 * Shows the startup navigation dialog and acts on the start mode the user picked: it opens a file,
 * creates an empty document, or opens a project through the main window's local solution form. The
 * project modes read the shared static PrjWizardEntity. The project-and-file mode then opens a
 * project file and can show a side-by-side 3D model view with major graying, major filtering and a
 * camera read from a JSON template file. Between UI steps the code waits a fixed 200 ms. Two
 * further entry points show the project list and the personnel/room setting windows as modal
 * dialogs.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Runtime;
using AlbeDor.Runtime.Interface;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AlbeDor.MathLib;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace AlbeDor.Drawing.Actions
{
    public class StartupAction : ViewPortRtAction
    {
        /// <summary>
        /// Captured from the runtime document at construction; none of the methods below read it.
        /// </summary>
        public LcDocument lcDocument;
        public StartupAction(IDocumentEditor docEditor) : base(docEditor) 
        {
            lcDocument = docRt.Document;
        }

        /// <summary>
        /// Static, so one wizard entity is shared by every StartupAction instance. The project
        /// branches of ExecStartupWindow read it and then replace it with a fresh instance, so the
        /// values from one project open do not carry into the next.
        /// </summary>
        public static ProjectWizardEntity PrjWizardEntity = new ProjectWizardEntity();

        /// <summary>
        /// Nothing happens unless the navigation dialog returns OK. Being async void, callers
        /// cannot await it, and the awaited steps below continue after it returns to its caller.
        /// </summary>
        public async void ExecStartupWindow(string[] args)
        {
            IStartupWindow wnd = (IStartupWindow)AppRuntime.UISystem.CreateWindow("Navigation");
            
            if (AppRuntime.UISystem.ShowDialog(wnd, AppRuntime.UISystem.MainWindow) == LcDialogResult.OK)
            {
                // 根据用户选择执行相应的功能
                var mode = wnd.StartMode;
                switch (mode)
                {
                    case StartModeEnum.RunAndOpenFile:
                        // Only this case awaits the document load; the other cases run
                        // synchronously up to the first Task.Delay.
                        await DocumentManager.Open(wnd.OpenFilePath);
                        break;
                    case StartModeEnum.OpenTemplate:
                    // Both the template mode and the empty-file mode just create a new document.
                    case StartModeEnum.RunAndOpenEmptyFile:
                        DocumentManager.New();
                        break;
                    case StartModeEnum.RunAndOpenProject:
                    case StartModeEnum.RunAndOpenProjectAndFile:
                        // If the main window does not implement IMainWindow, both project modes
                        // fall through and do nothing. The wizard entity is then not reset.
                        if (AppRuntime.UISystem.MainWindow is IMainWindow mainWindow)
                        {
                            ILocalSolutionControl form = mainWindow.LocalSolutionForm;
                            // When the form cannot be shown yet, ShowLocalSolution is called and
                            // the form is fetched again before the wizard entity is passed to it.
                            if (form != null && form.CanShow())
                            {
                                form.OpenSolutionByWizard(PrjWizardEntity);
                                form.SetVisibleStateOfDockRight();
                            }
                            else
                            {
                                mainWindow.ShowLocalSolution();
                                form = mainWindow.LocalSolutionForm;
                                form.OpenSolutionByWizard(PrjWizardEntity);
                            } 
                            // Fixed 200 ms pauses separate the UI steps here and below; the code
                            // does not wait on any completion signal.
                            await Task.Delay(200);

                            if (mode == StartModeEnum.RunAndOpenProjectAndFile)
                            {
                                // The left dock is hidden before the project file is opened, and
                                // the form fetched above is reused for the open.
                                mainWindow.HidePropertyWindow("DockLeft");//关闭左侧栏
                                await Task.Delay(200);
                                form.OpenProjectFile(PrjWizardEntity);
                                await Task.Delay(200);
                                if (PrjWizardEntity.ShowModel3D)
                                {
                                    IDocumentModelEditor edit3d = mainWindow.ShowModelWindow("DrawingModelSideBySide") as IDocumentModelEditor;
                                    await Task.Delay(200);
                                    string mainMajor = PrjWizardEntity.OpenMainMajor;
                                    string[] majors = PrjWizardEntity.ShowMajorNames;

                                    // Every major whose display name differs from the main major
                                    // is selected in the gray list, leaving only the main major
                                    // ungrayed.
                                    edit3d.MajorGray.SelectByPredicate((MajorInfo m) => m.DisplayName != mainMajor);
                                    // The filter is cleared first, so only the names listed in
                                    // ShowMajorNames end up selected and earlier selections do not
                                    // linger.
                                    edit3d.MajorFilter.DeselectAll();

                                    edit3d.MajorFilter.SelectByPredicate((MajorInfo m) => majors.Contains(m.DisplayName));
                                    edit3d.MajorFilter.Expanded = true;
                                    await Task.Delay(200);
                                    // 相机聚焦位置
                                    var camera = GetCameraInfo();
                                    // GetCameraInfo returns null when the JSON file is missing or
                                    // empty; the view then keeps its current camera.
                                    if (camera != null)
                                    {
                                        edit3d.SetCameraInfo(camera);
                                    }
                                    // 聚焦到当前专业
                                    var drawingWindow2 = mainWindow.ActivateDrawingWindow();
                                    // The drawing window is re-activated after the 3D view opened,
                                    // and ZOOM_A is sent to it as a command string.
                                    drawingWindow2.SendCommand("ZOOM_A");
                                    await Task.Delay(200);
                                }


                            }
                           
                            // Runs for both project modes, after all steps above have completed.
                            PrjWizardEntity = new ProjectWizardEntity();
                        }
                        break;
                }
            }
        }
        /// <summary>
        /// Reads CameraInfo.json from the template folder. Position, Up and Target are each
        /// deserialized as a Vector3 from their JSON text, and Zoom is parsed as a double.
        /// Quaternion is handled separately as comma-separated text.
        /// </summary>
        private CameraInfo GetCameraInfo()
        {
            var cameraPath = Path.Combine(ConfigPathManager.TemplateFilePath, "CameraInfo.json");
            if (!File.Exists(cameraPath))
            {
                return null;
            }
            var text = File.ReadAllText(cameraPath);
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }
            JObject json = JsonConvert.DeserializeObject<JObject>(text);
            var cameraInfo = new CameraInfo()
            {
                Position = JsonConvert.DeserializeObject<Vector3>(json["Position"].ToString()),
                Up = JsonConvert.DeserializeObject<Vector3>(json["Up"].ToString()),
                Target = JsonConvert.DeserializeObject<Vector3>(json["Target"].ToString()),
                Zoom = double.Parse(json["Zoom"].ToString()),
            };
            // When the token prints as an indented array, splitting on commas gives four pieces.
            // The first carries the opening bracket and the last the closing one, for example
            // "[\r\n  0.1" and "\r\n  0.4\r\n]". The pieces must be in X, Y, Z, W order for the
            // constructor below.
            var quaternion = JsString.split(json["Quaternion"].ToString(), ",");
            cameraInfo.Quaternion = new Quaternion(
                HandleQuaternionText(quaternion[0]),
                HandleQuaternionText(quaternion[1]),
                HandleQuaternionText(quaternion[2]),
                HandleQuaternionText(quaternion[3]));
            return cameraInfo;
        }

        private double HandleQuaternionText(string str)
        {
            // Strips the bracket-and-newline wrapping from a split piece. Any remaining leading or
            // trailing whitespace or line breaks are accepted by double.Parse, so "\r\n  0.2"
            // parses as 0.2.
            return double.Parse(JsString.replace(JsString.replace(str, "[\r\n  ", ""), "\r\n]", ""));
        }
        /// <summary>
        /// 打开项目
        /// </summary>
        /// <param name="args"></param>
        public void ExecCreateProject(string[] args)
        {
            // Shows the project list window modally; the dialog result is ignored.
            IWindow projectWindow = AppRuntime.UISystem.CreateWindow("PrjListWindow");

            AppRuntime.UISystem.ShowDialog(projectWindow, AppRuntime.UISystem.MainWindow);
        }

        /// <summary>
        /// 人员分配
        /// </summary>
        /// <param name="args"></param>
        public void ExecPersonnelRoomArrange(string[] args)
        {
            // Shows the user-and-room setting window modally; the dialog result is ignored.
            IWindow projectWindow = AppRuntime.UISystem.CreateWindow("PrjUserAndRoomSettingWindow");

            AppRuntime.UISystem.ShowDialog(projectWindow, AppRuntime.UISystem.MainWindow);
        }
    }

}
