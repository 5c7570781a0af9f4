/*
 * Holds the parameters of one door or window style edit and drives a docked edit panel for it.
 * ShowControl creates the panel once, wires its init, confirm, default-layer and size-reset events
 * to this object, and docks it on the right. The panel's init event then loads the current style's
 * size, names and ids into it. Confirm copies the panel's global flag, size and name back into
 * these properties, and ResetParams points the same panel at another document and style.
 */
using AlbeDor.Core;
using System;
namespace AlbeDor.Runtime
{
    public class DoorWinStyleEditManager
    {
        /// <summary>
        /// 2024/11/29 新增属性，用于记录是否为全局修改
        /// </summary>
        public bool IsGlobalChangeStyle { get; set; } = false;
        public DocumentRuntime DocRt { get; set; }
        public IDoorWinStyleEditManager Control { get; set; }
        public IWindowDoorStyle Style { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public string DoorWinName { get; set; }
        public event Action<(double top, double down, double left, double right)> ResetWidthHeight;
        public bool HostIsCornerOrBanner { get; set; }
        /// <summary>
        /// Width and Height are seeded only when the style implements IStyleEdit; otherwise they
        /// stay 0.
        /// </summary>
        public DoorWinStyleEditManager(DocumentRuntime docRt, IWindowDoorStyle style)
        {
            DocRt = docRt;
            Style = style;
            if (style is IStyleEdit styleEdit)
            {
                Width = styleEdit.Width;
                Height = styleEdit.Height;
            }
            HostIsCornerOrBanner = style is IStyleEdit ? true : false;
            DoorWinName = Style.DimText;
        }

        public void ShowControl()
        {
            if (Control == null)
            {
                Control = AppRuntime.UISystem.DoorWinStyleEditWindow();
                Control.OnInit += Control_OnInit;
                Control.OnConfirm += Control_OnConfirm;
                Control.SetDefaultLayer += Control_SetDefaultLayer;
                Control.ResetWidthHeight += Control_ResetWidthHeight;
                AppRuntime.UISystem.ShowDock(Control, LcDockState.DockRight, 290);
            }
        }

        /// <summary>
        /// Width takes the tuple's down value and Height its top value, and then the tuple is
        /// passed on to ResetWidthHeight subscribers.
        /// </summary>
        private void Control_ResetWidthHeight((double top, double down, double left, double right) obj)
        {
            Width = obj.down;
            Height = obj.top;
            ResetWidthHeight?.Invoke(obj);
        }

        /// <summary>
        /// Reloads the panel at once, so ShowControl must already have set Control, since
        /// Control_OnInit uses it directly.
        /// </summary>
        public void ResetParams(DocumentRuntime docRt, IWindowDoorStyle style)
        {
            DocRt = docRt;
            Style = style;
            HostIsCornerOrBanner = style is IStyleEdit ? true : false;
            Control_OnInit();
        }

        public void CloseControl()
        {
            if (Control != null)
            {
                Control.CloseControl();
            }
        }

        private void Control_SetDefaultLayer()
        {
            Control.LoadDefaultLayerSetting();
        }

        /// <summary>
        /// The size is read fresh from the style on each call and falls back to 0 by 0 when the
        /// style is not an IStyleEdit; LoadParams takes height before width.
        /// </summary>
        public void Control_OnInit()
        {
            double width = 0;
            double height = 0;
            if (Style is IStyleEdit styleEdit)
            {
                width = styleEdit.Width;
                height = styleEdit.Height;
            }
            Control.LoadParams(height,
                width, Style.StyleDefinition.Name, Style.DimText, DocRt, HostIsCornerOrBanner, Style.StyleId, Style.Style);
        }
        public void Control_OnConfirm()
        {
            IsGlobalChangeStyle = Control.IsGlobalChangeStyle;
            Width = Control.Width;
            Height = Control.Height;
            DoorWinName = Control.DoorWinName;
        }

        /// <summary>
        /// 2024/11/29 获取EditControl中参数项计算得出的物理宽高，而不是用于查找样式的逻辑宽高
        /// </summary>
        /// <returns></returns>
        public (double actualWidth, double actualHeight) GetActualWidthHeight()
        {
            return (Control.ActualWidth, Control.ActualHeight);
        }
    }
}
