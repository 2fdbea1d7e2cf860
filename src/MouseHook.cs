/*
 * Installs a low-level mouse hook on a dedicated background thread and raises DoubleClicked when
 * two real left-button presses qualify. The constructor starts the thread, which creates its
 * message queue, installs the hook and signals back before pumping messages; an install failure is
 * rethrown to the caller. Every hook callback runs on that thread, bumps a shared event counter
 * and feeds non-injected presses to a ClickPair. Dispose posts WM_QUIT, and the thread's finally
 * block then removes the hook.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;

namespace CompanionDock;

// Watches left button presses system-wide with a low-level mouse hook that
// runs on its own thread, and reports double clicks. Nothing is swallowed:
// every event is passed on to the next hook.
internal sealed class MouseHook : IDisposable
{
	private const uint WM_USER = 0x0400;
	private const uint WM_QUIT = 0x0012;
	private const uint PM_NOREMOVE = 0;
	private const int WH_MOUSE_LL = 14;
	private const long WM_LBUTTONDOWN = 0x0201;
	private const uint LLMHF_INJECTED = 0x1;
	private const int SM_CXDOUBLECLK = 36;
	private const int SM_CYDOUBLECLK = 37;

	/// <summary>
	/// Kept in a field so the delegate is not collected while native code holds the pointer made
	/// from it.
	/// </summary>
	private readonly HookProc callback;
	private IntPtr handle;
	private readonly Thread thread;
	private uint threadId;
	private long events;
	private readonly ClickPair clicks = new();

	public event Action<int, int>? DoubleClicked;

	// So a caller can check that the hook thread is alive and receiving events.
	internal Thread Thread => thread;
	internal long Events => Interlocked.Read(ref events);

	public MouseHook()
	{
		callback = OnMouse;
		Exception? failure = null;
		// The hook thread sets this once the install has succeeded or failed, so the constructor
		// does not return before handle and threadId are assigned.
		using var ready = new ManualResetEventSlim();

		thread = new Thread(() =>
		{
			threadId = GetCurrentThreadId();

			// Make sure there is a queue to receive the messages that tell
			// this thread to stop.
			PeekMessage(out _, IntPtr.Zero,
				WM_USER, WM_USER, PM_NOREMOVE);

			handle = SetWindowsHookEx(
				WH_MOUSE_LL, callback,
				GetModuleHandle(null), 0);
			// Win32Exception() reads this thread's last error, which the import's SetLastError
			// preserves, so it has to be created right after the call.
			if (handle == IntPtr.Zero)
				failure = new Win32Exception();

			ready.Set();
			if (failure != null)
				return;

			try
			{
				// GetMessage returns 0 for WM_QUIT and -1 on error, and either ends the loop;
				// while it waits, the system calls OnMouse on this thread.
				while (GetMessage(
					out _, IntPtr.Zero, 0, 0) > 0)
				{
				}
			}
			finally
			{
				UnhookWindowsHookEx(handle);
				handle = IntPtr.Zero;
			}
		})
		{
			IsBackground = true,
			Name = "Companion Dock double-click hook",
			Priority = ThreadPriority.AboveNormal
		};
		thread.Start();
		ready.Wait();

		if (failure != null)
			throw failure;
	}

	private IntPtr OnMouse(int code, IntPtr message, IntPtr data)
	{
		// Every callback is counted, whatever the code or message; Interlocked is used because
		// Events is read from other threads.
		Interlocked.Increment(ref events);

		if (code >= 0 && message.ToInt64() == WM_LBUTTONDOWN)
		{
			// Time and point come from the hook data, while the double-click time and rectangle
			// are read on every press, and half the rectangle's width and height are passed, e.g.
			// 2 by 2 for a 4 by 4 rectangle.
			var m = Marshal.PtrToStructure<MouseData>(data);

			// Injected clicks are ignored; only real ones count towards
			// a double click.
			if ((m.Flags & LLMHF_INJECTED) == 0 &&
				clicks.Add(m.Point.X, m.Point.Y, m.Time,
					GetDoubleClickTime(),
					GetSystemMetrics(SM_CXDOUBLECLK) / 2,
					GetSystemMetrics(SM_CYDOUBLECLK) / 2))
			{
				// Raised on the hook thread, so handlers that touch WPF objects must switch to the
				// UI thread, and a slow handler holds up mouse input.
				DoubleClicked?.Invoke(m.Point.X, m.Point.Y);
			}
		}

		return CallNextHookEx(handle, code, message, data);
	}

	public void Dispose()
	{
		if (thread.IsAlive)
		{
			// WM_QUIT ends GetMessage on the hook thread, whose finally block unhooks; Join waits
			// at most one second.
			PostThreadMessage(threadId, WM_QUIT,
				IntPtr.Zero, IntPtr.Zero);
			thread.Join(1000);
		}
	}

	private delegate IntPtr HookProc(int code, IntPtr message, IntPtr data);

	[StructLayout(LayoutKind.Sequential)]
	private struct Message
	{
		public IntPtr Window;
		public uint Id;
		public IntPtr W;
		public IntPtr L;
		public uint Time;
		public Native.Point Point;
	}

	[StructLayout(LayoutKind.Sequential)]
	private struct MouseData
	{
		public Native.Point Point;
		public uint Data;
		public uint Flags;
		public uint Time;
		public nuint Extra;
	}

	[DllImport("user32.dll", SetLastError = true)]
	private static extern IntPtr SetWindowsHookEx(
		int id, HookProc proc, IntPtr module, uint thread);

	[DllImport("user32.dll")]
	private static extern bool UnhookWindowsHookEx(IntPtr hook);

	[DllImport("user32.dll")]
	private static extern IntPtr CallNextHookEx(
		IntPtr hook, int code, IntPtr message, IntPtr data);

	[DllImport("user32.dll")]
	private static extern int GetMessage(
		out Message message, IntPtr window, uint first, uint last);

	[DllImport("user32.dll")]
	private static extern bool PeekMessage(
		out Message message, IntPtr window,
		uint first, uint last, uint remove);

	[DllImport("user32.dll")]
	private static extern bool PostThreadMessage(
		uint thread, uint message, IntPtr w, IntPtr l);

	[DllImport("user32.dll")]
	private static extern uint GetDoubleClickTime();

	[DllImport("user32.dll")]
	private static extern int GetSystemMetrics(int index);

	[DllImport("kernel32.dll")]
	private static extern uint GetCurrentThreadId();

	[DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
	private static extern IntPtr GetModuleHandle(string? name);
}
