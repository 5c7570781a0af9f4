// Stand-in for the engine editor application's drawing window (not in this tree, not the product's
// code): a GL control that hosts the drawing editor runtime of one document, keeps the handlers the
// editor attaches and calls them as the window's life goes, and shows no popups, tips or menus.
using System;
using System.ComponentModel;
using System.Windows.Forms;
using AlbeDor.Core;
using AlbeDor.Drawing;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using OpenTK.WinForms;

namespace AlbeDorEditorHost;

public sealed class DrawingWindow : UserControl, IDrawingEditControl
{
    private readonly GLControl glControl;
    private Action? onInit, onDestroy, render;
    private Action<string, MouseEventRuntime>? mouse;
    private Action<KeyEventRuntime>? keyDown, keyUp, keyPress;
    private Action<Bounds>? sizeChanged;
    private bool closed;

    /// <summary>
    /// Opens the document in a window of the given size: the editor is created on the window and
    /// the command bar, the window's GL context is made and the editor started on it, and the
    /// document's 3D manager is started and the editor added to the document and made the active
    /// editor, as the editor application does on opening a drawing.
    /// </summary>
    public DrawingWindow(LcDocument document, int width, int height)
    {
        glControl = new GLControl(new GLControlSettings
        {
            APIVersion = new Version(4, 1),
            Profile = OpenTK.Windowing.Common.ContextProfile.Compatability,
            Flags = OpenTK.Windowing.Common.ContextFlags.Default,
            RedBits = 8,
            GreenBits = 8,
            BlueBits = 8,
            AlphaBits = 8,
            DepthBits = 24,
            StencilBits = 8,
        }) { Dock = DockStyle.Fill };
        Size = new System.Drawing.Size(width, height);
        Controls.Add(glControl);
        ViewPort = document.ActiveViewport;
        var documentRuntime = DocumentManager.CreateRt(document, false, null);
        Editor = new DrawingEditRuntime(documentRuntime, this, CommandBar);
        glControl.MakeCurrent();
        onInit?.Invoke();
        sizeChanged?.Invoke(EditorBounds);
        glControl.Resize += (_, _) => sizeChanged?.Invoke(EditorBounds);
        glControl.Paint += (_, _) => render?.Invoke();
        documentRuntime.Document3dManager.Init();
        documentRuntime.AddDocumentEditor(Editor);
        DocumentManager.SetActiveDocEditor(Editor);
    }

    public DrawingEditRuntime Editor { get; }
    IDocumentEditor IDocumentEidtorControl.Editor => Editor;
    public CommandBar CommandBar { get; } = new();
    public ICommandControl GetCommandBar() => CommandBar;

    public string Guid { get; } = System.Guid.NewGuid().ToString();
    public long ViewportId => ViewPort.Id;
    public LcViewport ViewPort { get; }
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool HoverEnabled { get; set; }
    public IContainer ShowContainer { get; } = new Container();
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public IFloatCmdCtrl? FloatCmdCtrl { get; set; }
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Title { get => Text; set => Text = value; }
    public bool IsActive => true;

    public bool IsCurrent => glControl.HasValidContext && glControl.Context.IsCurrent;
    public int ViewWidth => glControl.Width;
    public int ViewHeight => glControl.Height;
    public Bounds EditorBounds => new(0, 0, ViewWidth, ViewHeight);
    public void MakeCurrent() => glControl.MakeCurrent();
    public void ReDraw() => glControl.Invalidate();
    public void SetGlControlFocus() => glControl.Focus();

    public void Invoke(Action method) => base.Invoke(method);
    public IAsyncResult BeginInvoke(Action method) => base.BeginInvoke(method);

    public void AttachEvents(Action? onInit, Action? onDestroy, Action<string, MouseEventRuntime>? mouse,
        Action<KeyEventRuntime>? keyDown, Action<KeyEventRuntime>? keyUp, Action<KeyEventRuntime>? keyPress,
        Action<Bounds>? sizeChanged, Action? render)
    {
        this.onInit += onInit;
        this.onDestroy += onDestroy;
        this.mouse += mouse;
        this.keyDown += keyDown;
        this.keyUp += keyUp;
        this.keyPress += keyPress;
        this.sizeChanged += sizeChanged;
        this.render += render;
    }

    public void DetachEvents(Action? onInit, Action? onDestroy, Action<string, MouseEventRuntime>? mouse,
        Action<KeyEventRuntime>? keyDown, Action<KeyEventRuntime>? keyUp, Action<KeyEventRuntime>? keyPress,
        Action<Bounds>? sizeChanged, Action? render)
    {
        this.onInit -= onInit;
        this.onDestroy -= onDestroy;
        this.mouse -= mouse;
        this.keyDown -= keyDown;
        this.keyUp -= keyUp;
        this.keyPress -= keyPress;
        this.sizeChanged -= sizeChanged;
        this.render -= render;
    }

    public void AttachProcessKeyDown(Func<KeyEventRuntime, bool> keyDown) { }
    public void DetachProcessKeyDown(Func<KeyEventRuntime, bool> keyDown) { }
    public void SetActive(bool isActive) { }
    public void SendCommand(string cmdString) { }

    public IInputTextBox[] AddInputControls(int count)
    {
        var boxes = new IInputTextBox[count];
        for (var i = 0; i < count; i++) boxes[i] = new InputBox();
        return boxes;
    }

    public void RemoveInputControls(IInputTextBox[] boxes) { }
    public void AddInputTipLabel(string label) { }
    public void RemoveInputTipLabel() { }
    public double GetInputTipLabelWidth() => 0;
    public void ShowPosition(string point) { }
    public void ShowInfo(string type, object? info) { }
    public void ShowHoverTip(object? content) { }
    public void PopupContextMenu(Action? closed) { }
    public IPopupObject? GetPopupObject(string type) => null;
    public void SetTextEdit(bool edit) { }
    public void ShowGripMenus(ListEx<string> menus, Vector2 pos, Action<int> click) { }
    public void CloseRelated3dForm(bool close3dWin = false) { }

    public Vector2 PointToScreen(Vector2 point)
    {
        var screen = glControl.PointToScreen(new((int)point.X, (int)point.Y));
        return new(screen.X, screen.Y);
    }

    /// <summary>
    /// Closing the window ends the editor on its GL context; the editor's close takes it out of the
    /// document, which closes with its last editor.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && !closed)
        {
            closed = true;
            if (glControl.HasValidContext) glControl.MakeCurrent();
            onDestroy?.Invoke();
            ShowContainer.Dispose();
        }
        base.Dispose(disposing);
    }
}

/// <summary>An input box of the dynamic input: it holds the text and the states the input sets.</summary>
public sealed class InputBox : IInputTextBox
{
    private string text = "";
    private bool locked, edited, editing;

    public void SetLocation(Vector2 point) { }
    public int GetWidth() => 0;
    public int GetHeight() => 0;
    public bool GetIsLocked() => locked;
    public void SetIsLocked(bool isLocked) => locked = isLocked;
    public bool GetIsEdited() => edited;
    public void SetIsEdited(bool isEdited) => edited = isEdited;
    public bool GetIsEditing() => editing;
    public void SetIsEditing(bool isEditing) => editing = isEditing;
    public void SetText(string text) => this.text = text;
    public string GetText() => text;
    public void SetFocus() { }
    public void SetVisible(bool isVisible) { }
    public bool IsInputValid() => double.TryParse(text, out _);
    public void SetWarnState() { }
    public void SetNormalState() { }
}
