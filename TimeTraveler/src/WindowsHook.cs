/*
 * Installs a Windows hook on the calling thread and routes its callbacks to subclasses. Hook
 * registers a delegate; NativeHookCallBack forwards negative codes down the chain and hands the
 * rest to the overridable HookCallBack; UnHook removes the hook and clears its handle and
 * delegate, and both Dispose and the finalizer end there.
 */
namespace TimeTraveler
{
	using System;
	using System.Runtime.InteropServices;

	public abstract class WindowsHook : MarshalByRefObject, IDisposable
	{             
		[DllImport("user32.dll")]
		extern  static IntPtr SetWindowsHookEx(int idHook, WindowsHookCallBack lpfn, IntPtr hmodule, int threadID);
		[DllImport("user32.dll")]
		extern  static int CallNextHookEx(IntPtr hhok, int ncode, int wParam, int lParam);
		[DllImport("user32.dll")]
		extern static bool UnhookWindowsHookEx(IntPtr hhook);
		private delegate int WindowsHookCallBack(int ncode, int wParam, int lParam);
		/// <summary>
		/// Kept in a field so the delegate is not collected while native code can still call it.
		/// </summary>
		private WindowsHookCallBack hookDelegate;
		
		private IntPtr hhook;
		
		 
		protected virtual int HookCallBack(int ncode, int wParam, int lParam)
		{
			GC.KeepAlive(this);
			return CallNextHookEx(hhook, ncode, wParam, lParam);
		}
		
		protected void Hook(int idHook)
		{
			GC.KeepAlive(this);
			hookDelegate = new WindowsHookCallBack(this.NativeHookCallBack);
			hhook = SetWindowsHookEx(idHook, hookDelegate, IntPtr.Zero, NativeFunctions.GetCurrentThreadId());
		}
		
		
		protected void UnHook()
		{
			GC.KeepAlive(this);
			if (hhook != IntPtr.Zero)
			{
				WindowsHook.UnhookWindowsHookEx(hhook);
				// Reset so that a repeated UnHook call skips the native unhook.
				hhook = IntPtr.Zero;
			}
			
			if (hookDelegate != null)
			{
				hookDelegate = null;
			}
		}

		public virtual void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		
		protected virtual void Dispose(bool disposing)
		{
			UnHook();
		}
		
		~WindowsHook()
		{
			Dispose(false);
		}
		private int NativeHookCallBack(int ncode, int wParam, int lParam)
		{
			GC.KeepAlive(this);
			// Windows requires negative codes to be passed on unprocessed, so subclasses only see
			// codes of zero or more.
			if (ncode < 0)
			{
                return WindowsHook.CallNextHookEx(hhook, ncode, wParam, lParam);
            }
            else
            {
                return HookCallBack(ncode, wParam, lParam);
            }
        }
    }
}
