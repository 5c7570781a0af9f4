/*
 * Input box contract covering location, size, text, focus, visibility and validation state.
 */
using AlbeDor.MathLib;

namespace AlbeDor.Runtime
{
    /// <summary>
    /// 输入框控件
    /// </summary>
    public interface IInputTextBox
    {
        void SetLocation(Vector2 point);
        int GetWidth();
        int GetHeight();
        bool GetIsLocked();
        void SetIsLocked(bool isLocked);
        /// <summary>
        /// Locked, edited and editing are three separate flags, each with its own getter and
        /// setter.
        /// </summary>
        bool GetIsEdited();
        void SetIsEdited(bool isEdited);
        bool GetIsEditing();
        void SetIsEditing(bool isEdited);
        void SetText(string text);
        string GetText();
        void SetFocus();
        void SetVisible(bool isVisible);
        bool IsInputValid();
        void SetWarnState();
        void SetNormalState();
    }
}
