using System;

public enum GroupSrcType
{
    Free = 0,
    Block = 1,
    Group = 2,
    Level = 3
}

namespace AlbeDor.Core
{
    /// <summary>
    /// Add, Change and Delete look like flag bits, yet Delete equals Add and Change combined, so a
    /// bitwise test for Delete also matches Add|Change.
    /// </summary>
    [Flags]
    public enum DirtyType
    {
        None = 0,
        Add = 1,
        Change = 2,
        Delete = 3,
        /// <summary>The object's data was replaced wholesale (edited copy written back).</summary>
        Replace = 4,
        /// <summary>Only the render data needs rebuilding.</summary>
        UpdateRenderData = 5,
        /// <summary>Only the view (display) of the object changed.</summary>
        View = 6,
        /// <summary>Elements were removed, so incremental rendering of the space is off.</summary>
        UnAdd = 7
    }

    public delegate void DirtyTypeChangedEventHandle(LcObject obj, DirtyType oldval, DirtyType newval);

    public delegate void DoorWindowStyleChangedEvent(double width, double height, string code);

    public enum ComDefLoadingState
    {
        Unloaded = 0,
        Loading = 1,
        Loaded = 2
    }

    /// <summary>
    /// Bits combine, so recording may be active while undoing or redoing.
    /// </summary>
    [Flags]
    public enum DocumentRecordState
    {
        None = 0,
        ActionRecording = 1,       //批量记录
        ChangeRecording = 2,            //记录修改带入或带入Action
        Undoing = 4,        //撤消中
        Redoing = 8         //重上中
    }

    public enum ComDefFileType
    {
        Json = 0,
        Zip = 1,
        GZip = 2,
        Unknown = 3
    }

    public enum ActiveSpace { ModelSpace, PaperSpace };

    public enum BatchType { Paste, Move, Rotate, Mirror };

    /// <summary>
    /// All equals Library|Document, so it matches either source.
    /// </summary>
    [Flags]
    public enum FromType { Library = 0x1, Document = 0x2, All = Library | Document, Standard = 0x4, LocalLib = 0x8, BuiltIn = 0x10, AddDefine = 0x20 };
}
