/*
 * Wraps a native data node pointer; when created with bAutoDelete, Dispose deletes the node, and
 * otherwise disposal only drops the pointer.
 */
using System;
using System.Runtime.InteropServices;

#nullable disable
namespace SoldaTor.CAD.AecEntity;

public partial class AecDataNodeMgd : IDisposable
{
  private IntPtr m_UnmanagedObject;
  private bool m_bAutoDelete;

  internal AecDataNodeMgd(IntPtr unmanagedPointer, [MarshalAs(UnmanagedType.U1)] bool bAutoDelete)
  {
    this.m_UnmanagedObject = unmanagedPointer;
    this.m_bAutoDelete = bAutoDelete;
  }

  internal unsafe DataNode* GetImpObj()
  {
    DataNode* pointer = (DataNode*) this.m_UnmanagedObject.ToPointer();
    // Keeps the wrapper reachable until the pointer has been read.
    GC.KeepAlive(this);
    return pointer;
  }

  internal static unsafe string CppStringToCharpString(AcString* key)
  {
    return new string(Module1.GetStringChars(key));
  }

  protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
  {
    // Releases only when disposing is true; a false call leaves the native node and the pointer as
    // they are.
    if (disposing)
      this.ReleaseUnmanagedObject();
  }

  /// <summary>
  /// Deletes the native node when this wrapper owns it; the pointer is cleared either way.
  /// </summary>
  internal unsafe void ReleaseUnmanagedObject()
  {
    if (this.m_bAutoDelete && this.m_UnmanagedObject != IntPtr.Zero)
      NativeWrapper.DataNode_Release(this.GetImpObj());
    this.m_UnmanagedObject = IntPtr.Zero;
  }

  public void Dispose()
  {
    this.Dispose(true);
    GC.SuppressFinalize(this);
    GC.KeepAlive(this);
  }
}
