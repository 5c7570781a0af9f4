/*
 * Native interop helpers and module load/unload handling. The file holds AutoCAD callback handlers
 * that mostly return fixed results, bounds-checked memory copies for pointer, point, double and
 * object id arrays, a mapper from error status to exception, and the load and unload logic.
 * InitializeModule increments ModuleRefCount and keeps a stage message in a GCHandle slot, so a
 * failure is rethrown as ModuleLoadException with that text. Unload events and load failures both
 * decrement the same count and run the app exit callback; CleanupModule runs only for the last
 * reference. A GCHandle kept in ExitContext and counted by StartupDepth serves as a monitor
 * object, and it must exist before the _initatexit methods allocate their exit lists.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using Autodesk.AutoCAD.Geometry;
using CrtImplementationDetails;
using FsAecBaseMgd;

#nullable disable
internal partial class Module1
{
    internal static unsafe void NoopAppCallback(FsAecBaseMgdApp* app)
    {
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void FreeGcHandle(NativeSlotBlock* block)
    {
        // The first eight bytes of the block hold a GCHandle as a raw 64-bit value. The handle is
        // freed and the slot then zeroed, so the block never keeps a handle that no longer exists.
        GCHandle gcHandle = (GCHandle) new IntPtr(*(long*) block);
        gcHandle.Free();
        *(long*) block = 0L;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void FreeGcHandleOf(NativeLongBlock8K* block)
    {
        // Same slot layout and release order as FreeGcHandle, for the larger block type.
        GCHandle gcHandle = (GCHandle) new IntPtr(*(long*) block);
        gcHandle.Free();
        *(long*) block = 0L;
    }

    /// <summary>
    /// This only destroys the string's contents through DestroyString and never frees its storage,
    /// unlike DeleteString with flag value 1 set.
    /// </summary>
    internal static unsafe void ResetString(AcString* str) => Module1.DestroyString(str);

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool HasObjectFactory(AcMgObjectFactoryBase* factory) => false;

    internal static unsafe void ReleaseRxObject(AcRxObject* obj)
    {
    }

    /// <summary>
    /// Every AcRx app lifecycle handler in this group returns kRetOK without reading the app or the
    /// packet, so none of them can fail a load or an unload.
    /// </summary>
    internal static unsafe AcRx.AppRetCode OnAppStartup(AcRxDbxApp* app, void* pkt) => AcRx.AppRetCode.kRetOK;

    internal static unsafe AcRx.AppRetCode OnAppShutdown(AcRxDbxApp* app, void* pkt) => AcRx.AppRetCode.kRetOK;

    internal static unsafe AcRx.AppRetCode OnAppLoaded(AcRxDbxApp* app, void* pkt) => AcRx.AppRetCode.kRetOK;

    internal static unsafe AcRx.AppRetCode OnAppUnloaded(AcRxDbxApp* app, void* pkt) => AcRx.AppRetCode.kRetOK;

    internal static unsafe AcRx.AppRetCode OnAppIdle(AcRxDbxApp* app, void* pkt) => AcRx.AppRetCode.kRetOK;

    internal static unsafe AcRx.AppRetCode OnAppQuit(AcRxDbxApp* app, void* pkt) => AcRx.AppRetCode.kRetOK;

    internal static unsafe AcRx.AppRetCode OnAppPreload(AcRxDbxApp* app, void* pkt) => AcRx.AppRetCode.kRetOK;

    internal static unsafe AcRx.AppRetCode OnAppDocumentOpen(AcRxDbxApp* app, void* pkt) => AcRx.AppRetCode.kRetOK;

    internal static unsafe AcRx.AppRetCode OnAppDocumentClose(AcRxDbxApp* app, void* pkt) => AcRx.AppRetCode.kRetOK;

    internal static unsafe AcRx.AppRetCode OnAppPreQuit(AcRxDbxApp* app, void* pkt) => AcRx.AppRetCode.kRetOK;

    internal static unsafe AcRx.AppRetCode OnAppCommandEnd(AcRxDbxApp* app, void* pkt) => AcRx.AppRetCode.kRetOK;

    internal static unsafe void ForwardDoubleClick(AcDbEntity* pEnt, AcGePoint3d* pPt)
    {
        // The entity and pick point are passed on unchanged, and AecMgdBridge decides what a
        // double-click does.
        AecMgdBridge.OnDoubleClickEntity(pEnt, pPt);
    }

    internal static unsafe void ReleaseDoubleClickEdit(AcDbDoubleClickEdit* edit)
    {
    }

    internal static unsafe void ReleaseDoubleClick(FsDoubleClick* doubleClick)
    {
    }

    /// <summary>
    /// Both SetCircleRadius overloads report eNotApplicable and leave the circle untouched, so
    /// callers must not treat them as having set a radius.
    /// </summary>
    internal static unsafe Acad.ErrorStatus SetCircleRadius(AcDbCircle* circle, double radius) => Acad.ErrorStatus.eNotApplicable;

    internal static unsafe Acad.ErrorStatus SetCircleRadius(
      AcDbCircle* circle,
      [MarshalAs(UnmanagedType.U1)] bool flag,
      AcGePoint3d* point)
    {
        return Acad.ErrorStatus.eNotApplicable;
    }

    /// <summary>
    /// This writes 0.0 into the caller's slot and reports eOk, so radius must point at writable
    /// memory even though the circle is never read.
    /// </summary>
    internal static unsafe Acad.ErrorStatus GetCircleRadius(AcDbCircle* circle, double* radius)
    {
        *radius = 0.0;
        return Acad.ErrorStatus.eOk;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsCircleClosed(AcDbCircle* circle) => true;

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsCircleValid(AcDbCircle* circle) => true;

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsCircleDegenerate(AcDbCircle* circle) => true;

    internal static unsafe uint GetViewportFlags(AcGiDrawable* drawable, AcGiViewportDraw* viewportDraw) => 0;

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsDrawableVisible(
      AcGiDrawable* drawable,
      ulong nFlag,
      ulong acgiContext,
      [MarshalAs(UnmanagedType.U1)] bool isNested)
    {
        // new bool() is false, so no drawable is reported visible, whatever the flags or nesting.
        return new bool();
    }

    internal static unsafe AcGiDrawable.DrawableType GetDrawableType(AcGiDrawable* drawable) => AcGiDrawable.DrawableType.kGeometry;

    internal static unsafe Acad.ErrorStatus GetPlanarity(AcDbEntity* entity, AcGePlane* plane, AcDb.Planarity* planarity) => Acad.ErrorStatus.eNotApplicable;

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsEntityPlanar(AcDbEntity* entity) => false;

    internal static unsafe Acad.ErrorStatus GetPolylineSpline(AcDbPolyline* polyline, AcDbSpline** spline) => Acad.ErrorStatus.eNotApplicable;

    /// <summary>
    /// Like GetCircleRadius, this writes 0.0 and reports eOk without reading the polyline, so
    /// thickness must be writable.
    /// </summary>
    internal static unsafe Acad.ErrorStatus GetPolylineThickness(AcDbPolyline* polyline, double* thickness)
    {
        *thickness = 0.0;
        return Acad.ErrorStatus.eOk;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsPolylineClosed(AcDbPolyline* polyline) => true;

    /// <summary>
    /// The check guards against self-assignment: if target equals acs, destroying target first
    /// would also destroy the source before the copy reads it. target is returned so calls can be
    /// chained.
    /// </summary>
    internal static unsafe AcString* AssignString(AcString* target, AcString* acs)
    {
        if (target != acs)
        {
            Module1.DestroyString(target);
            Module1.CopyConstructString(target, acs);
        }
        return target;
    }

    internal static unsafe void DisposeStdBuffer(std.NativeRecord24A* buffer) => Module1.DestroyStdBuffer(buffer);

    /// <summary>
    /// The flag bits choose what happens after the contents are destroyed. Flags 0 destroy the
    /// contents only. Flags 1 also free the storage through acHeapFree, skipping a null pointer.
    /// Flags 5 free it through a sized delete of 48 bytes. The pointer is returned whether or not
    /// it was freed.
    /// </summary>
    internal static unsafe void* DeleteString(AcString* str, uint flags)
    {
        Module1.DestroyString(str);
        if (((int) flags & 1) != 0)
        {
            if (((int) flags & 4) == 0)
            {
                if (str != null)
                    Module1.acHeapFree(null, (void*) str);
            }
            else
                Module1.delete((void*) str, 48UL);
        }
        return (void*) str;
    }

    /// <summary>
    /// Passes the address of OnModuleExit to _atexit_m.
    /// </summary>
    internal static unsafe void RegisterExitCallback() => Module1._atexit_m(&Module1.OnModuleExit);

    /// <summary>
    /// eOk returns silently. eInvalidInput and the three numeric statuses become ArgumentException,
    /// naming the parameter when one is given, and any other status becomes
    /// InvalidOperationException. The message shows the status as an integer, e.g. operation
    /// "Offset" gives "Offset failed (Acad::ErrorStatus=N).".
    /// </summary>
    internal static void ThrowOnFailure(Acad.ErrorStatus status, string operation, string parameterName)
    {
        if (status == Acad.ErrorStatus.eOk)
            return;
        string message = string.Format("{0} failed (Acad::ErrorStatus={1}).", (object) operation, (object) (int) status);
        switch (status)
        {
            case Acad.ErrorStatus.eInvalidInput:
            case (Acad.ErrorStatus) 151:
            case (Acad.ErrorStatus) 153:
            case (Acad.ErrorStatus) 152:
                if (parameterName != null)
                    throw new ArgumentException(message, parameterName);
                throw new ArgumentException(message);
        }
        throw new InvalidOperationException(message);
    }

    /// <summary>
    /// Sizes are passed in bytes, at 8 per pointer: nBufLen=4 and nCount=3 give a 32-byte
    /// destination and 24 bytes copied. The same-buffer path uses memmove, so overlapping ranges
    /// copy correctly. An nCount of zero or less copies nothing.
    /// </summary>
    internal static unsafe void CopyPointers(
      void** pDest,
      int nBufLen,
      void** pSource,
      int nCount,
      [MarshalAs(UnmanagedType.U1)] bool bSameBuffer)
    {
        if (nCount <= 0)
            return;
        if (bSameBuffer)
            Module1.SafeMoveBytes((void*) pDest, (ulong) nBufLen * 8UL, (void*) pSource, (ulong) nCount * 8UL);
        else
            Module1.SafeCopyMemory((void*) pDest, (ulong) nBufLen * 8UL, (void*) pSource, (ulong) nCount * 8UL);
    }

    /// <summary>
    /// The checks run in order and the first failure wins. Zero bytes succeed with no copy, even
    /// for null pointers. A null destination or source sets errno to 22, calls the
    /// invalid-parameter handler and returns 22. A destination smaller than the source does the
    /// same with 34, e.g. 40 bytes into 32. No error path copies anything.
    /// </summary>
    internal static unsafe int SafeMoveBytes(void* _Destination, ulong _DestinationSize, void* _Source, ulong _SourceSize)
    {
        if (_SourceSize == 0UL)
            return 0;
        if (_Destination == null)
        {
            *Module1._errno() = 22;
            Module1._invalid_parameter_noinfo();
            return 22;
        }
        if (_Source == null)
        {
            *Module1._errno() = 22;
            Module1._invalid_parameter_noinfo();
            return 22;
        }
        if (_DestinationSize < _SourceSize)
        {
            *Module1._errno() = 34;
            Module1._invalid_parameter_noinfo();
            return 34;
        }
        Module1.memmove(_Destination, _Source, _SourceSize);
        return 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsFinitePoint(Point3d point)
    {
        // True only when no coordinate is NaN or infinite, so (1, NaN, 0) and (0, 0, +Infinity)
        // both give false.
        return !double.IsNaN(point.X) && !double.IsInfinity(point.X) && !double.IsNaN(point.Y) && !double.IsInfinity(point.Y) && !double.IsNaN(point.Z) && !double.IsInfinity(point.Z);
    }

    /// <summary>
    /// An AcGePoint2d takes 16 bytes (two doubles). nBufLen=2 allows 32 bytes, while nCount=3 asks
    /// for 48, which SafeCopyBytes rejects with 34 when the buffers are shared.
    /// </summary>
    internal static unsafe void CopyPoints2d(
      AcGePoint2d* pDest,
      int nBufLen,
      AcGePoint2d* pSource,
      int nCount,
      [MarshalAs(UnmanagedType.U1)] bool bSameBuffer)
    {
        if (nCount <= 0)
            return;
        if (bSameBuffer)
            Module1.SafeCopyBytes((void*) pDest, (ulong) nBufLen * 16UL, (void*) pSource, (ulong) nCount * 16UL);
        else
            Module1.SafeCopyMemoryBlock((void*) pDest, (ulong) nBufLen * 16UL, (void*) pSource, (ulong) nCount * 16UL);
    }

    /// <summary>
    /// Sizes are 8 bytes per double; the overlap-aware copy is used only when bSameBuffer is true.
    /// </summary>
    internal static unsafe void CopyDoubles(
      double* pDest,
      int nBufLen,
      double* pSource,
      int nCount,
      [MarshalAs(UnmanagedType.U1)] bool bSameBuffer)
    {
        if (nCount <= 0)
            return;
        if (bSameBuffer)
            Module1.SafeCopyBytes((void*) pDest, (ulong) nBufLen * 8UL, (void*) pSource, (ulong) nCount * 8UL);
        else
            Module1.SafeCopyMemoryBlock((void*) pDest, (ulong) nBufLen * 8UL, (void*) pSource, (ulong) nCount * 8UL);
    }

    /// <summary>
    /// Same checks and return codes as SafeMoveBytes, and the copy also goes through memmove, so
    /// overlapping ranges are handled.
    /// </summary>
    internal static unsafe int SafeCopyBytes(void* _Destination, ulong _DestinationSize, void* _Source, ulong _SourceSize)
    {
        if (_SourceSize == 0UL)
            return 0;
        if (_Destination == null)
        {
            *Module1._errno() = 22;
            Module1._invalid_parameter_noinfo();
            return 22;
        }
        if (_Source == null)
        {
            *Module1._errno() = 22;
            Module1._invalid_parameter_noinfo();
            return 22;
        }
        if (_DestinationSize < _SourceSize)
        {
            *Module1._errno() = 34;
            Module1._invalid_parameter_noinfo();
            return 34;
        }
        Module1.memmove(_Destination, _Source, _SourceSize);
        return 0;
    }

    /// <summary>
    /// Each AcDbObjectId is copied as 8 raw bytes, sized the same way as in CopyPointers.
    /// </summary>
    internal static unsafe void CopyObjectIds(
      AcDbObjectId* pDest,
      int nBufLen,
      AcDbObjectId* pSource,
      int nCount,
      [MarshalAs(UnmanagedType.U1)] bool bSameBuffer)
    {
        if (nCount <= 0)
            return;
        if (bSameBuffer)
            Module1.SafeCopyBytes((void*) pDest, (ulong) nBufLen * 8UL, (void*) pSource, (ulong) nCount * 8UL);
        else
            Module1.SafeCopyMemoryBlock((void*) pDest, (ulong) nBufLen * 8UL, (void*) pSource, (ulong) nCount * 8UL);
    }

    /// <summary>
    /// Carries both the original load failure and the exception raised while cleaning up after it.
    /// </summary>
    internal static void ThrowNestedException(Exception innerException, Exception nestedException) => throw new ModuleLoadExceptionHandlerException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", innerException, nestedException);

    internal static void ThrowModuleLoadError(string errorMessage) => throw new ModuleLoadException(errorMessage);

    internal static void ThrowModuleLoadError(string errorMessage, Exception innerException) => throw new ModuleLoadException(errorMessage, innerException);

    internal static void RegisterUninitializer(EventHandler handler) => ModuleUninitializer._ModuleUninitializer.AddHandler(handler);

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool __scrt_is_safe_for_managed_code()
    {
        // Returns false while the recorded native DllMain reason is 0 or 1, and true for any other
        // value.
        uint dllMainReason = Module1.__scrt_native_dllmain_reason;
        switch (dllMainReason)
        {
            case 0:
            case 1:
                return false;
        }
        return true;
    }

    [SecuritySafeCritical]
    internal static unsafe int KeepAliveCookie(void* cookie)
    {
        GC.KeepAlive((object) int.MaxValue);
        return 0;
    }

    [SecuritySafeCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsManagedStartupPending()
    {
        // Startup is pending when managed initializers exist and have not run. It is also pending
        // when native initializers exist, have not run, and native startup is still uninitialized.
        // With no initializers of either kind the result is false.
        return Module1.HasManagedInitializers() && !Module1.ManagedInitialized || Module1.HasNativeInitializers() && !Module1.NativeInitialized && Module1.__scrt_current_native_startup_state == __scrt_native_startup_state.uninitialized;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsInitialized2() => Module1.ModuleLoaded;

    /// <summary>
    /// These resets return each load-state counter, flag and progress marker to its starting value.
    /// </summary>
    internal static void ResetExitRegistrations() => Module1.ExitRegistrations = 0;

    internal static void ResetUnloadFlag() => Module1.InitState = 0;

    internal static void ResetRegistered() => Module1.IsInitialized = false;

    internal static void ResetUnloadProgress() => Module1.TertiaryProgress = Progress.NotStarted;

    internal static void ResetLoadProgress() => Module1.LoadProgress = Progress.NotStarted;

    internal static void ResetRegistrationProgress() => Module1.QuaternaryProgress = Progress.NotStarted;

    internal static void ResetInitProgress() => Module1.InitProgress = Progress.NotStarted;

    [SecuritySafeCritical]
    internal static unsafe void OnDefaultDomainLoadFailed(LanguageSupport* support)
    {
        // The message is set before the call, so that if InitializeDefaultDomain throws, the text
        // later read by GetErrorMessage names this stage.
        Module1.SetErrorMessage((NativeHandleBlock*) support, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        Module1.InitializeDefaultDomain();
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void RegisterUnloadEvents(LanguageSupport* support)
    {
        // The stage message is updated before OnUnloadEvent is registered, so a failure here is
        // reported as a failure to register the unload events.
        Module1.SetErrorMessage((NativeHandleBlock*) support, "The C++ module failed to load during registration for the unload events.\n");
        Module1.RegisterUninitializer(new EventHandler(Module1.OnUnloadEvent));
    }

    [SecurityCritical]
    internal static void RunAppExitCallback() => Module1._app_exit_callback();

    [SecurityCritical]
    internal static unsafe int ShutdownNativeRuntime(void* cookie)
    {
        // Runs the exit callback and clears both initialized flags. _cexit shuts the C runtime
        // down only when this module started it, and the startup state is reset so a later load
        // can start it again. Always returns 0.
        Module1._exit_callback();
        Module1.ManagedInitialized = false;
        if (Module1.NativeStartedByModule)
        {
            Module1._cexit();
            Module1.__scrt_current_native_startup_state = __scrt_native_startup_state.uninitialized;
            Module1.NativeStartedByModule = false;
        }
        Module1.NativeInitialized = false;
        return 0;
    }

    [SecurityCritical]
    [PrePrepareMethod]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal static void OnUnloadEvent(object sender, EventArgs e)
    {
        // With no exit registrations nothing happens, and the Interlocked.Exchange on InitState
        // lets only the first caller through until ResetUnloadFlag clears it. The app exit
        // callback runs on every call that passes. CleanupModule runs only when the decrement
        // brings ModuleRefCount to zero.
        if (Module1.ExitRegistrations == 0 || Interlocked.Exchange(ref Module1.InitState, 1) != 0)
            return;
        bool flag = Interlocked.Decrement(ref Module1.ModuleRefCount) == 0;
        Module1.RunAppExitCallback();
        if (!flag)
            return;
        Module1.CleanupModule();
    }

    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void HandleLoadFailure(LanguageSupport* support, Exception innerException)
    {
        // This undoes the reference taken in InitializeModule. If cleanup itself throws,
        // ThrowNestedException wraps both the load failure and the new exception.
        try
        {
            bool wasLastReference = Interlocked.Decrement(ref Module1.ModuleRefCount) == 0;
            Module1.RunAppExitCallback();
            if (!wasLastReference)
                return;
            Module1.CleanupModule();
        }
        catch (Exception ex)
        {
            Module1.ThrowNestedException(innerException, ex);
        }
    }

    [SecurityCritical]
    internal static unsafe LanguageSupport* PinLanguageSupport(LanguageSupport* support)
    {
        // Allocates the GCHandle slot that SetErrorMessage and GetErrorMessage use, so it must run
        // before either of them; UnpinLanguageSupport frees the slot.
        Module1.AllocErrorMessage((NativeHandleBlock*) support);
        return support;
    }

    [SecurityCritical]
    internal static unsafe void UnpinLanguageSupport(LanguageSupport* support) => Module1.FreeErrorMessage((NativeHandleBlock*) support);

    [DebuggerStepThrough]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    internal static unsafe void InitializeModule(LanguageSupport* support)
    {
        // flag records whether ModuleRefCount was incremented, so the catch undoes only a
        // reference that was actually taken.
        bool flag = false;
        RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            Module1.SetErrorMessage((NativeHandleBlock*) support, "The C++ module failed to load.\n");
            RuntimeHelpers.PrepareConstrainedRegions();
            // The increment and the flag update sit in the finally block of an empty try inside a
            // prepared constrained region, so the two complete together.
            try
            {
            }
            finally
            {
                Interlocked.Increment(ref Module1.ModuleRefCount);
                flag = true;
            }
            Module1.InitializeLanguageSupport(support);
        }
        catch (Exception ex)
        {
            if (flag)
                Module1.HandleLoadFailure(support, ex);
            // The rethrown ModuleLoadException carries the latest stage message, which later
            // SetErrorMessage calls may have replaced.
            Module1.ThrowModuleLoadError(Module1.GetErrorMessage((NativeHandleBlock*) support), ex);
        }
    }

    [SecuritySafeCritical]
    internal static unsafe string GetErrorMessage(NativeHandleBlock* block)
    {
        // The target is whatever SetErrorMessage last stored, or null right after
        // AllocErrorMessage.
        GCHandle gcHandle = (GCHandle) new IntPtr(*(long*) block);
        return (string) gcHandle.Target;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe NativeHandleBlock* SetErrorMessage(NativeHandleBlock* block, string message)
    {
        // The target is replaced in place, so the slot keeps the same handle value.
        GCHandle gcHandle = (GCHandle) new IntPtr(*(long*) block);
        gcHandle.Target = (object) message;
        return block;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void FreeErrorMessage(NativeHandleBlock* block)
    {
        GCHandle gcHandle = (GCHandle) new IntPtr(*(long*) block);
        gcHandle.Free();
        *(long*) block = 0L;
    }

    [DebuggerStepThrough]
    [SecuritySafeCritical]
    internal static unsafe NativeHandleBlock* AllocErrorMessage(NativeHandleBlock* block)
    {
        // A handle to null is allocated, so later SetErrorMessage calls only change its target.
        long pointer = (long) (IntPtr) GCHandle.Alloc((object) null);
        *(long*) block = pointer;
        return block;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe ValueType GetStoredHandleValue()
    {
        // ExitContext holds the raw value of a GCHandle; when it is null, the method returns null.
        if (Module1.ExitContext != null)
        {
            nint handlePointer = (IntPtr) Module1.ExitContext;
            return (ValueType) GCHandle.FromIntPtr(handlePointer);
        }
        return (ValueType) null;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void StoreHandleValue(object value)
    {
        // ExitContext is cleared before StoreHandle runs.
        Module1.ExitContext = (void*) 0L;
        Module1.StoreHandle(value);
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool HasStoredHandle() => Module1.GetStoredHandle() != (ValueType) null;

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void IncrementStartupDepth()
    {
        // The first call creates the lock object and starts the count at zero, so it ends at 1.
        // Two calls followed by two DecrementStartupDepth calls bring the count back to 0 and
        // remove the handle.
        if (!Module1.HasStoredHandle())
        {
            Module1.StoreHandleValue(new object());
            Module1.StartupDepth = 0;
        }
        Module1.StartupDepth = Module1.StartupDepth + 1;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void DecrementStartupDepth()
    {
        Module1.StartupDepth = Module1.StartupDepth - 1;
        // The handle is removed only when the depth is exactly 0 after the decrement.
        if (Module1.StartupDepth != 0)
            return;
        Module1.RemoveStoredHandle();
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void EnterStoredMonitor() => Monitor.Enter(Module1.GetStoredHandle());

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void ExitStoredMonitor() => Monitor.Exit(Module1.GetStoredHandle());

    [DebuggerStepThrough]
    [SecurityCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool TryEnterStoredMonitor()
    {
        // Returns true only when a stored handle existed and its monitor was entered; with no
        // handle, nothing is locked.
        bool lockTaken = false;
        if (Module1.HasStoredHandle())
        {
            Module1.EnterStoredMonitor();
            lockTaken = true;
        }
        return lockTaken;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool TryExitStoredMonitor()
    {
        // Mirrors TryEnterStoredMonitor: the monitor is exited only when a stored handle exists.
        bool lockTaken = false;
        if (Module1.HasStoredHandle())
        {
            Module1.ExitStoredMonitor();
            lockTaken = true;
        }
        return lockTaken;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool EnsureHandleStored()
    {
        // Increments the depth, creating the handle if needed, and reports whether a handle is now
        // stored; each call pairs with ReleaseStartupDepth.
        Module1.IncrementStartupDepth();
        return Module1.HasStoredHandle();
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void ReleaseStartupDepth() => Module1.DecrementStartupDepth();

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe int _initatexit_m()
    {
        bool flag = true;
        int num = 0;
        if (Module1.EnsureHandleStored() == flag)
        {
            // 256 bytes hold 32 eight-byte function-pointer entries, matching OnExitListSize, and
            // begin equal to end marks the list as empty. The pointer is stored encoded through
            // EncodePointer. Returns 1 only when the handle was stored.
            nint pointer = Marshal.AllocHGlobal(256);
            Module1.OnExitBegin = (delegate*<void>*) Module1.EncodePointer((void*) pointer);
            Module1.OnExitEnd = Module1.OnExitBegin;
            Module1.OnExitListSize = 32UL;
            num = 1;
        }
        return num;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe int _initatexit_app_domain()
    {
        // Sets up the app-domain exit list the same way, but returns 1 even when no handle was
        // stored and nothing was allocated.
        bool flag = true;
        if (Module1.EnsureHandleStored() == flag)
        {
            nint pointer = Marshal.AllocHGlobal(256);
            Module1.__onexitbegin_app_domain = (delegate*<void>*) Module1.EncodePointer((void*) pointer);
            Module1.__onexitend_app_domain = Module1.__onexitbegin_app_domain;
            Module1.__exit_list_size_app_domain = 32UL;
        }
        return 1;
    }

    [DebuggerStepThrough]
    internal static ModuleHandle GetThisModuleHandle() => typeof (ThisModule).Module.ModuleHandle;

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe delegate*<void*> ResolveFunctionPointer(delegate*<void*> methodToken)
    {
        // The incoming pointer value is read as a metadata method token, resolved against this
        // module, and replaced by the method's native entry point.
        ModuleHandle moduleHandle = Module1.GetThisModuleHandle();
        RuntimeMethodHandle methodHandle = moduleHandle.ResolveMethodHandle((int) (nint) methodToken);
        nint functionPointer = methodHandle.GetFunctionPointer();
        return (delegate*<void*>) functionPointer;
    }
}
