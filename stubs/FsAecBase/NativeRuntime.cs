// Stand-in for the native C/C++ runtime and ObjectARX exports that the `<Module>` start-up code and the
// linkage collector of FsAecBaseMgd (037) call: the MSVC CRT (memmove, _errno, _cexit, atexit lists),
// AcString, acHeapFree and the native LinkageChangeCollector of FsAecBase.dbx. Declared for the managed
// side; the CRT state fields are plain statics. Compiled into 037 (the callers name them as Module1 members).
using System;
using System.Runtime.InteropServices;

#pragma warning disable CS0649, IDE1006
internal partial class Module1
{
    const string Crt = "msvcrt";
    const string Arx = "acdb25.dll";

    // CRT start-up state of a mixed-mode module
    internal static int ExitRegistrations;
    internal static int InitState;
    internal static bool IsInitialized;
    internal static int ModuleRefCount;
    internal static bool ModuleLoaded;
    internal static bool ManagedInitialized;
    internal static bool NativeInitialized;
    internal static bool NativeStartedByModule;
    internal static int StartupDepth;
    internal static Progress InitProgress;
    internal static Progress LoadProgress;
    internal static Progress TertiaryProgress;
    internal static Progress QuaternaryProgress;
    internal static uint __scrt_native_dllmain_reason = uint.MaxValue;
    internal static __scrt_native_startup_state __scrt_current_native_startup_state;
    internal static unsafe void* ExitContext;
    internal static unsafe delegate*<void>* OnExitBegin;
    internal static unsafe delegate*<void>* OnExitEnd;
    internal static ulong OnExitListSize;
    internal static unsafe delegate*<void>* __onexitbegin_app_domain;
    internal static unsafe delegate*<void>* __onexitend_app_domain;
    internal static ulong __exit_list_size_app_domain;

    internal static bool HasManagedInitializers() => false;
    internal static bool HasNativeInitializers() => false;
    internal static void OnModuleExit() { }
    internal static unsafe void InitializeLanguageSupport(CrtImplementationDetails.LanguageSupport* support) { }
    internal static void InitializeDefaultDomain() { }
    internal static void CleanupModule() { }
    internal static void _exit_callback() { }
    internal static void _app_exit_callback() { }

    static GCHandle s_storedHandle;
    internal static ValueType GetStoredHandle() => s_storedHandle.IsAllocated ? (ValueType)s_storedHandle : null;
    internal static void StoreHandle(object value) => s_storedHandle = GCHandle.Alloc(value);
    internal static void RemoveStoredHandle() { if (s_storedHandle.IsAllocated) s_storedHandle.Free(); }

    [DllImport(Crt)] internal static extern void _cexit();
    [DllImport(Crt)] internal static extern unsafe int* _errno();
    [DllImport(Crt)] internal static extern void _invalid_parameter_noinfo();
    [DllImport(Crt)] internal static extern unsafe void* memmove(void* dest, void* src, ulong count);
    [DllImport(Crt)] internal static extern unsafe int _atexit_m(delegate*<void> func);
    [DllImport("kernel32")] internal static extern unsafe void* EncodePointer(void* ptr);
    [DllImport(Crt, EntryPoint = "memcpy_s")] internal static extern unsafe int SafeCopyMemory(void* dest, ulong destSize, void* src, ulong count);
    [DllImport(Crt, EntryPoint = "memcpy_s")] internal static extern unsafe int SafeCopyMemoryBlock(void* dest, ulong destSize, void* src, ulong count);
    [DllImport(Arx)] internal static extern unsafe void acHeapFree(void* heap, void* p);
    [DllImport(Arx)] internal static extern unsafe void delete(void* p, ulong size);
    [DllImport(Arx)] internal static extern unsafe void DestroyString(AcString* str);
    [DllImport(Arx)] internal static extern unsafe void CopyConstructString(AcString* target, AcString* source);
    [DllImport(Arx)] internal static extern unsafe char* GetStringChars(AcString* str);
    [DllImport(Arx)] internal static extern unsafe void DestroyStdBuffer(std.NativeRecord24A* buffer);

    [DllImport(FsAecBaseNative.Dll)] internal static extern unsafe void* LinkageChangeCollectorWrapper_Instance();
    [DllImport(FsAecBaseNative.Dll)] internal static extern unsafe void LinkageChangeCollectorWrapper_StartCollecting(void* collector);
    [DllImport(FsAecBaseNative.Dll)] internal static extern unsafe void LinkageChangeCollectorWrapper_StopCollecting(void* collector);
    [DllImport(FsAecBaseNative.Dll)] internal static extern unsafe void LinkageChangeCollectorWrapper_Clear(void* collector);
    [DllImport(FsAecBaseNative.Dll)] internal static extern unsafe void LinkageChangeCollectorWrapper_EnableCollection(void* collector);
    [DllImport(FsAecBaseNative.Dll)] internal static extern unsafe void LinkageChangeCollectorWrapper_DisableCollection(void* collector);
    [DllImport(FsAecBaseNative.Dll)] internal static extern unsafe bool LinkageChangeCollectorWrapper_IsCollectionEnabled(void* collector);
    [DllImport(FsAecBaseNative.Dll)] internal static extern unsafe void LinkageChangeCollectorWrapper_RegisterChangeHandler(void* collector, IntPtr handler);
}
