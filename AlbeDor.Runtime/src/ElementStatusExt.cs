/*
 * Extension methods that read and change the runtime status of an LcElement, treating RtStatus as
 * a bit set so that one flag can change without touching the others. Each getter masks RtStatus
 * with a single flag. Each same-named overload that takes a bool either sets that flag with OR or
 * clears it by ANDing with its complement.
 */
using AlbeDor.Core;

namespace AlbeDor.Runtime {
  public static class ElementStatusExt {
    /// <summary>
    /// Overwrites the whole RtStatus value with Normal in one step instead of clearing the flags
    /// one at a time.
    /// </summary>
    public static void ClearStatus(this LcElement element) {
      element.RtStatus = ElementStatus.Normal;
    }
    public static bool InStatus(this LcElement element, ElementStatus status) {
      // Returns true only when every bit of status is set, so a combined mask such as Selected |
      // Hovered needs both bits. A value with no bits set always gives true.
      return (element.RtStatus & status) == status;
    }
    public static bool IsSelected(this LcElement element) {
      return (element.RtStatus & ElementStatus.Selected) == ElementStatus.Selected;
    }
    public static void IsSelected(this LcElement element, bool selected) {
      if (selected) { element.RtStatus |= ElementStatus.Selected; }
      else { element.RtStatus &= ~ElementStatus.Selected; }
    }
    public static bool IsHovered(this LcElement element) {
      return (element.RtStatus & ElementStatus.Hovered) == ElementStatus.Hovered;
    }
    public static void IsHovered(this LcElement element, bool hovered) {
      if (hovered) { element.RtStatus |= ElementStatus.Hovered; }
      else { element.RtStatus &= ~ElementStatus.Hovered; }
    }
    public static bool IsDragging(this LcElement element) {
      return (element.RtStatus & ElementStatus.Dragging) == ElementStatus.Dragging;
    }
    public static void IsDragging(this LcElement element, bool dragging) {
      if (dragging) { element.RtStatus |= ElementStatus.Dragging; }
      else { element.RtStatus &= ~ElementStatus.Dragging; }
    }
    public static bool IsInputSelected(this LcElement element) {
      return (element.RtStatus & ElementStatus.InputSelected) == ElementStatus.InputSelected;
    }
    public static void IsInputSelected(this LcElement element, bool inputSelected) {
      if (inputSelected) { element.RtStatus |= ElementStatus.InputSelected; }
      else { element.RtStatus &= ~ElementStatus.InputSelected; }
    }
  }
}
