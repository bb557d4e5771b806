/*
 * Declares the native encoder entry points the wrapper calls, along with C runtime and kernel
 * imports, and carries the support that loads this module into an app domain and tears it down.
 * Loading goes through InitializeLanguageSupport. It keeps a GCHandle-held message naming the
 * current stage, counts the domain, and on failure unwinds through CleanupAfterFailure before
 * throwing ModuleLoadException. Unloading goes through DomainUnload, which runs once per domain;
 * the last domain also uninitializes the default domain. A reference-counted lock object must be
 * acquired before the exit callback lists are allocated.
 */
using ModuleSupport;
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

internal partial class Module1
{
	/// <summary>
	/// FixedAddressValueType keeps each of these static fields at one address for the life of the
	/// domain, so a raw pointer to it stays valid. This 0/1 flag is swapped atomically by
	/// DomainUnload so that teardown runs at most once.
	/// </summary>
	[FixedAddressValueType]
	internal static int uninitializeStarted;

	/// <summary>
	/// Stage markers for module initialization; each Reset method below returns one of them to
	/// NotStarted.
	/// </summary>
	[FixedAddressValueType]
	internal static Progress vtablesProgress;

	[FixedAddressValueType]
	internal static Progress perAppDomainProgress;

	/// <summary>
	/// DomainUnload does nothing while this is 0.
	/// </summary>
	[FixedAddressValueType]
	internal static int appDomainInitialized;

	[FixedAddressValueType]
	internal static bool isInitialized;

	[FixedAddressValueType]
	internal static Progress nativeProgress;

	[FixedAddressValueType]
	internal static Progress perProcessProgress;

	/// <summary>
	/// End of the per-domain exit list; setting it equal to the begin pointer marks the list as
	/// empty.
	/// </summary>
	[FixedAddressValueType]
	internal static unsafe delegate*<void>* __onexitend_app_domain;

	/// <summary>
	/// Raw GCHandle value for the lock object, or null when no lock exists.
	/// </summary>
	[FixedAddressValueType]
	internal static unsafe void* lockHandle;

	/// <summary>
	/// Number of outstanding AddLockReference calls; when RemoveLockReference brings it to 0, the
	/// handle is freed.
	/// </summary>
	[FixedAddressValueType]
	internal static int lockRefCount;

	/// <summary>
	/// Capacity of the per-domain exit list in entries: 32 pointer-sized entries fill the 256 bytes
	/// allocated for it.
	/// </summary>
	[FixedAddressValueType]
	internal static ulong __exit_list_size_app_domain;

	[FixedAddressValueType]
	internal static unsafe delegate*<void>* __onexitbegin_app_domain;

	/// <summary>
	/// EncodePointer and DecodePointer are inverse kernel functions; the exit list begin pointers
	/// are stored encoded.
	/// </summary>
	[SuppressUnmanagedCodeSecurity]
	[DllImport("KERNEL32.dll")]
	[System.Runtime.ConstrainedExecution.ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
	[SecurityCritical]
	public static extern unsafe void* DecodePointer
	(
		
		void* _Ptr
	);

	[System.Runtime.ConstrainedExecution.ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
	[SecurityCritical]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("KERNEL32.dll")]
	public static extern unsafe void* EncodePointer
	(
		
		void* _Ptr
	);

	/// <summary>
	/// Standard C runtime and performance-counter functions bound with cdecl, with SetLastError so
	/// the last Win32 error can be read after a call.
	/// </summary>
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("NativeMapToVC", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	internal static extern unsafe ulong fread
	(
		void* p0,
		ulong p1,
		ulong p2,
		_iobuf* p3
	);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("NativeMapToVC", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	internal static extern unsafe void* memset
	(
		void* p0,
		int p1,
		ulong p2
	);

	[DllImport("NativeMapToVC", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal static extern unsafe ulong fwrite
	(
		void* p0,
		ulong p1,
		ulong p2,
		_iobuf* p3
	);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("NativeMapToVC", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	internal static extern unsafe void* memmove
	(
		void* p0,
		void* p1,
		ulong p2
	);

	[DllImport("NativeMapToVC", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal static extern unsafe int QueryPerformanceCounter
	(
		_LARGE_INTEGER* p0
	);

	[DllImport("NativeMapToVC", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int QueryPerformanceFrequency
	(
		_LARGE_INTEGER* p0
	);

	/// <summary>
	/// Native encoder entry points; each takes the encoder object first, and the wrapper passes its
	/// held pointer unchanged.
	/// </summary>
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe H264SimpleEncoder* EncoderConstruct
	(
		H264SimpleEncoder* p0,
		int p1,
		int p2,
		int p3,
		[MarshalAs(UnmanagedType.U1)]
		bool p4
	);

	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void EncoderDestruct
	(
		H264SimpleEncoder* p0
	);

	/// <summary>
	/// Arguments follow ConfigureEncoder's order: bitrate, key interval, P-frame interval, rate
	/// numerator, rate denominator, and profile as an int.
	/// </summary>
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	internal static extern unsafe int EncoderConfigure
	(
		H264SimpleEncoder* p0,
		int p1,
		int p2,
		int p3,
		int p4,
		int p5,
		int p6
	);

	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int EncoderDeConfigure
	(
		H264SimpleEncoder* p0
	);

	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern unsafe bool EncoderStart
	(
		H264SimpleEncoder* p0
	);

	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern unsafe bool EncoderStop
	(
		H264SimpleEncoder* p0
	);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	internal static extern unsafe int EncoderEncode
	(
		H264SimpleEncoder* p0,
		byte* p1,
		int p2,
		ulong p3
	);

	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern unsafe bool EncoderResetCounters
	(
		H264SimpleEncoder* p0
	);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern unsafe bool EncoderGetFrame
	(
		H264SimpleEncoder* p0,
		byte* p1
	);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	internal static extern unsafe int EncoderGetStatus
	(
		H264SimpleEncoder* p0,
		int* p1
	);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static extern unsafe bool EncoderGetFrameInfo
	(
		H264SimpleEncoder* p0,
		int p1,
		ulong* p2
	);

	/// <summary>
	/// Native allocation pair; DestroyEncoder frees the encoder through delete with a size of 512
	/// bytes.
	/// </summary>
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	internal static extern unsafe void delete
	(
		void* p0,
		ulong p1
	);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	internal static extern unsafe void* @new
	(
		ulong p0
	);

	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void* _getFiberPtrId();

	[SuppressUnmanagedCodeSecurity]
	[DllImport("ucrtbase", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal static extern void _cexit();

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("KERNEL32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void Sleep
	(
		uint p0
	);

	[DllImport("ucrtbase", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal static extern void abort();

	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void __security_init_cookie();

	[DllImport("MSVCR120", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int __FrameUnwindFilter
	(
		_EXCEPTION_POINTERS* p0
	);

	/// <summary>
	/// Only the low four bits of FrameType are examined, and only the single values 1, 2 and 4 get
	/// their own code. For example, 0x0012 masks to 2 and gives 80, while 3 or 0 gives 42.
	/// </summary>
	internal static sbyte mfxFrameTypeString(ushort FrameType)
	{
		sbyte frameTypeChar;
		int frameType;
		sbyte result;
		byte maskedType = (byte)(FrameType & 15u);
		frameType = maskedType;
		switch (frameType)
		{
			case 1:
			{
				frameTypeChar = 73;
				break;
			}
			case 2:
			{
				frameTypeChar = 80;
				break;
			}
			case 4:
			{
				frameTypeChar = 66;
				break;
			}
			default:
			{
				frameTypeChar = 42;
				break;
			}
		}
		result = frameTypeChar;
		return result;
	}

	internal static void Release()
	{
	}

	/// <summary>
	/// Fills the caller's structure with the current performance counter; the call's return value
	/// is discarded.
	/// </summary>
	internal static unsafe void mfxGetTime(_LARGE_INTEGER* timestamp)
	{
		QueryPerformanceCounter(timestamp);
	}

	internal static unsafe void ClearYUVSurfaceVMem(void* memId)
	{
	}

	internal static unsafe void ClearRGBSurfaceVMem(void* memId)
	{
	}

	/// <summary>
	/// Always runs the destructor; bit 0 of flags decides whether the memory is freed as well.
	/// Returns the pointer it was given, which the wrapper ignores.
	/// </summary>
	internal unsafe static void* DestroyEncoder(H264SimpleEncoder* encoder, uint flags)
	{
		EncoderDestruct(encoder);
		if ((flags & 1u) != 0u)
		{
			delete((void*)encoder, 512ul);
		}
		void* result = (void*)encoder;
		return result;
	}

	/// <summary>
	/// Reports both the exception that stopped loading and the one raised while cleaning up after
	/// it.
	/// </summary>
	internal static void ThrowNestedModuleLoadException(Exception innerException, Exception nestedException)
	{
		throw new ModuleLoadExceptionHandlerException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", innerException, nestedException);
	}

	internal static void ThrowModuleLoadException(string errorMessage)
	{
		throw new ModuleLoadException(errorMessage);
	}

	internal static void ThrowModuleLoadException(string errorMessage, Exception innerException)
	{
		throw new ModuleLoadException(errorMessage, innerException);
	}

	internal static void RegisterModuleUninitializer(EventHandler handler)
	{
		ModuleUninitializer._ModuleUninitializer.AddHandler(handler);
	}

	/// <summary>
	/// True only when __scrt_native_dllmain_reason is above 1: a value of 0 or 1 gives false, and 2
	/// gives true.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool __scrt_is_safe_for_managed_code()
	{
		int isSafe;
		if (__scrt_native_dllmain_reason > 1u)
		{
			isSafe = 1;
		}
		else
		{
			isSafe = 0;
		}
		return isSafe != 0;
	}

	[SecuritySafeCritical]
	internal unsafe static int EmptyCallback(void* cookie)
	{
		GC.KeepAlive(2147483647);
		return 0;
	}

	/// <summary>
	/// Because &amp;&amp; binds tighter than ||, the result is true either when the native runtime
	/// is present with no native callbacks pending, or when the managed runtime is present with
	/// none pending and native startup is back to uninitialized.
	/// </summary>
	[SecuritySafeCritical]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool ShouldRunExitCallbacks()
	{
		int result;
		if (Module1.HasNativeRuntime() && !Module1.nativeCallbacksPending || Module1.HasManagedRuntime() && !Module1.managedCallbacksPending && Module1.__scrt_current_native_startup_state == __scrt_native_startup_state.uninitialized)
		{
			result = 1;
		}
		else
		{
			result = 0;
		}
		return (byte)result != 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsDefaultDomainInitialized()
	{
		return Module1.defaultDomainInitialized;
	}

	/// <summary>
	/// Each Reset method returns one load-state field to its starting value.
	/// </summary>
	internal static void ResetAppDomainInitialized()
	{
		Module1.appDomainInitialized = 0;
	}

	internal static void ResetUninitializeStarted()
	{
		Module1.uninitializeStarted = 0;
	}

	internal static void ResetIsInitialized()
	{
		Module1.isInitialized = false;
	}

	internal static void ResetNativeProgress()
	{
		Module1.nativeProgress = Progress.NotStarted;
	}

	internal static void ResetVtablesProgress()
	{
		Module1.vtablesProgress = Progress.NotStarted;
	}

	internal static void ResetPerProcessProgress()
	{
		Module1.perProcessProgress = Progress.NotStarted;
	}

	internal static void ResetPerAppDomainProgress()
	{
		Module1.perAppDomainProgress = Progress.NotStarted;
	}

	/// <summary>
	/// The stage message is set before the step runs, so an exception thrown by it is reported by
	/// InitializeLanguageSupport under this stage.
	/// </summary>
	[SecuritySafeCritical]
	internal unsafe static void InitializeDefaultAppDomainStep(LanguageSupport* languageSupport)
	{
		Module1.SetRootTarget((RootHandle*)languageSupport, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
		Module1.InitializeDefaultAppDomain();
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal static unsafe void RegisterUnloadEvents(LanguageSupport* languageSupport)
	{
		Module1.SetRootTarget((RootHandle*)languageSupport, "The C++ module failed to load during registration for the unload events.\n");
		// DomainUnload is registered as the uninitializer, which ties domain teardown to the
		// counters kept here.
		Module1.RegisterModuleUninitializer(new EventHandler(Module1.DomainUnload));
	}

	[SecurityCritical]
	internal static void ProcessAppExitCallbacks()
	{
		_app_exit_callback();
	}

	/// <summary>
	/// The order matters: exit callbacks run first, then the native flag is cleared, then C runtime
	/// shutdown runs only when pending and resets the startup state, and the managed flag is
	/// cleared last.
	/// </summary>
	[SecurityCritical]
	internal static unsafe int ExitCallback(void* cookie)
	{
		_exit_callback();
		Module1.nativeCallbacksPending = false;
		if (Module1.cexitPending)
		{
			_cexit();
			Module1.__scrt_current_native_startup_state = __scrt_native_startup_state.uninitialized;
			Module1.cexitPending = false;
		}
		Module1.managedCallbacksPending = false;
		return 0;
	}

	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[PrePrepareMethod]
	[SecurityCritical]
	internal static void DomainUnload(object sender, EventArgs e)
	{
		// The Exchange lets only the first caller through. For example, with two domains loaded
		// the count is 2: the first unload takes it to 1 and only runs exit callbacks, and the
		// second takes it to 0 and also uninitializes the default domain.
		if (Module1.appDomainInitialized != 0 && Interlocked.Exchange(ref Module1.uninitializeStarted, 1) == 0)
		{
			bool isLastDomain = Interlocked.Decrement(ref Module1.appDomainCount) == 0;
			Module1.ProcessAppExitCallbacks();
			if ((byte)(isLastDomain ? 1 : 0) != 0)
			{
				Module1.UninitializeDefaultDomain();
			}
		}
	}

	/// <summary>
	/// Undoes the domain count increment made during loading. Any failure during cleanup is
	/// rethrown as a nested load exception that keeps the original cause; the bare catch covers
	/// throws that are not Exception objects.
	/// </summary>
	[DebuggerStepThrough]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[SecurityCritical]
	internal static unsafe void CleanupAfterFailure(LanguageSupport* languageSupport, Exception innerException)
	{
		try
		{
			bool isLastDomain = (byte)(Interlocked.Decrement(ref Module1.appDomainCount) == 0 ? 1 : 0) != 0;
			Module1.ProcessAppExitCallbacks();
			if (isLastDomain)
			{
				Module1.UninitializeDefaultDomain();
			}
		}
		catch (Exception nestedException)
		{
			Module1.ThrowNestedModuleLoadException(innerException, nestedException);
		}
		catch
		{
			Module1.ThrowNestedModuleLoadException(innerException, null);
		}
	}

	/// <summary>
	/// Allocates an empty handle slot, which must exist before SetRootTarget or GetRootTarget is
	/// used; DestructLanguageSupport frees it again.
	/// </summary>
	[SecurityCritical]
	internal unsafe static LanguageSupport* ConstructLanguageSupport(LanguageSupport* languageSupport)
	{
		Module1.AllocateRoot((RootHandle*)languageSupport);
		return languageSupport;
	}

	[SecurityCritical]
	internal static unsafe void DestructLanguageSupport(LanguageSupport* languageSupport)
	{
		Module1.FreeRoot((RootHandle*)languageSupport);
	}

	[DebuggerStepThrough]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[SecurityCritical]
	internal static unsafe void InitializeLanguageSupport(LanguageSupport* languageSupport)
	{
		bool countIncremented = false;
		RuntimeHelpers.PrepareConstrainedRegions();
		try
		{
			Module1.SetRootTarget((RootHandle*)languageSupport, "The C++ module failed to load.\n");
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
			}
			finally
			{
				Interlocked.Increment(ref Module1.appDomainCount);
				countIncremented = true;
			}
			Module1.InitializeModule(languageSupport);
		}
		catch (Exception exception)
		{
			// Cleanup runs only if the count was actually raised, so the count is never
			// decremented without a matching increment.
			if (countIncremented)
			{
				Module1.CleanupAfterFailure(languageSupport, exception);
			}
			// The message is whichever stage text was set last, naming the step that failed.
			Module1.ThrowModuleLoadException(Module1.GetRootTarget((RootHandle*)languageSupport), exception);
		}
		catch
		{
			if (countIncremented)
			{
				Module1.CleanupAfterFailure(languageSupport, null);
			}
			Module1.ThrowModuleLoadException(Module1.GetRootTarget((RootHandle*)languageSupport), (Exception)null);
		}
	}

	[SecuritySafeCritical]
	internal unsafe static string GetRootTarget(RootHandle* root)
	{
		// The root pointer holds the GCHandle value as a 64-bit integer, which is turned back into
		// a handle to read its string target.
		nint handlePtr = new IntPtr(*(long*)root);
		GCHandle handle = (GCHandle)handlePtr;
		return (string)handle.Target;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static RootHandle* SetRootTarget(RootHandle* root, string target)
	{
		nint handlePtr = new IntPtr(*(long*)root);
		GCHandle handle = (GCHandle)handlePtr;
		handle.Target = target;
		return root;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static void FreeRoot(RootHandle* root)
	{
		nint handlePtr = new IntPtr(*(long*)root);
		GCHandle handle = (GCHandle)handlePtr;
		// After the handle is freed the slot is zeroed so that it no longer holds a released
		// handle value.
		handle.Free();
		*(long*)root = 0L;
	}

	[SecuritySafeCritical]
	[DebuggerStepThrough]
	internal unsafe static RootHandle* AllocateRoot(RootHandle* root)
	{
		// A normal handle with no target; SetRootTarget fills in the message later.
		IntPtr handlePtr = (IntPtr)GCHandle.Alloc(null);
		*(long*)root = handlePtr.ToInt64();
		return root;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal static unsafe ValueType GetLockHandle()
	{
		if (Module1.lockHandle != null)
		{
			nint handlePtr = new IntPtr(Module1.lockHandle);
			// Returns the GCHandle boxed as a ValueType, or null when no lock has been created.
			return (ValueType)GCHandle.FromIntPtr(handlePtr);
		}
		return null;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static void CreateLock(object value)
	{
		Module1.lockHandle = null;
		Module1.AllocateLockHandle(value);
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsLockCreated()
	{
		int result;
		if (Module1.GetLockObject() == null)
		{
			result = 0;
		}
		else
		{
			result = 1;
		}
		return (byte)result != 0;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal static void AddLockReference()
	{
		if (!Module1.IsLockCreated())
		{
			// The first reference creates the lock and resets the count to 0 before incrementing,
			// so after one call the count is 1.
			Module1.CreateLock(new object());
			Module1.lockRefCount = 0;
		}
		Module1.lockRefCount = Module1.lockRefCount + 1;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal static void RemoveLockReference()
	{
		// For example, two acquires bring the count to 2; two releases bring it back to 0 and free
		// the handle.
		Module1.lockRefCount = Module1.lockRefCount + -1;
		if (Module1.lockRefCount == 0)
		{
			Module1.FreeLockHandle();
		}
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool AcquireLock()
	{
		Module1.AddLockReference();
		// Reports whether a lock exists after the reference is added, which the exit-list
		// initializers compare against true.
		return Module1.IsLockCreated();
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal static void ReleaseLock()
	{
		Module1.RemoveLockReference();
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static int _initatexit_m()
	{
		bool expected = true;
		int result = 0;
		if (Module1.AcquireLock() == expected)
		{
			// 256 bytes hold 32 pointer-sized entries. The begin pointer is stored encoded, and
			// the end pointer starts equal to it, which means empty. Returns 1 only when the lock
			// was acquired, and 0 otherwise.
			IntPtr buffer = Marshal.AllocHGlobal(256);
			Module1.__onexitbegin_m = (delegate*<void>*)Module1.EncodePointer(buffer.ToPointer());
			Module1.__onexitend_m = Module1.__onexitbegin_m;
			Module1.__exit_list_size = 32ul;
			result = 1;
		}
		return result;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static int _initatexit_app_domain()
	{
		bool expected = true;
		if (Module1.AcquireLock() == expected)
		{
			IntPtr buffer = Marshal.AllocHGlobal(256);
			Module1.__onexitbegin_app_domain = (delegate*<void>*)Module1.EncodePointer(buffer.ToPointer());
			Module1.__onexitend_app_domain = Module1.__onexitbegin_app_domain;
			Module1.__exit_list_size_app_domain = 32ul;
		}
		// Unlike _initatexit_m, this returns 1 even when the lock was not acquired and no list was
		// allocated.
		return 1;
	}

	[DebuggerStepThrough]
	internal static ModuleHandle GetThisModuleHandle()
	{
		return typeof(ThisModule).Module.ModuleHandle;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static delegate*<void*> ResolveMethodPointer(delegate*<void*> methodToken)
	{
		IntPtr functionPointer;
		RuntimeMethodHandle methodHandle;
		ModuleHandle moduleHandle = Module1.GetThisModuleHandle();
		methodHandle = moduleHandle.ResolveMethodHandle((int)(nint)methodToken);
		functionPointer = methodHandle.GetFunctionPointer();
		return (delegate*<void*>)functionPointer.ToPointer();
	}
}
