/*
 * Reads relative mouse movement through Windows raw input on a dedicated thread and reports each
 * nonzero delta to a callback. Each instance creates a hidden message-only window on its own
 * thread, registers it as the mouse's raw-input sink, and pumps messages until Dispose posts a
 * close. Instances share a static count and window list. When one ends, the newest survivor is
 * registered again, and the last one to end removes the mouse registration. The constructor waits
 * for setup to finish or fail, for at most two seconds.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace Ixlaren {
	internal sealed class RawMouse : IDisposable {
		private readonly Action<int, int> _onMove;
		private Thread _thread;
		private IntPtr _hwnd;
		/// <summary>
		/// Kept in a field so the delegate stays reachable while native code calls through the
		/// pointer made from it; a collected delegate would leave the window class pointing at
		/// freed code.
		/// </summary>
		private WndProcFn _proc;
		/// <summary>
		/// Counts instances whose thread has not finished teardown; the instance that brings it to
		/// zero unregisters the mouse.
		/// </summary>
		private static int _alive;
		/// <summary>
		/// Live message windows in creation order. Only the window in the last registration call
		/// receives raw input, so when one ends the newest remaining one is registered again.
		/// </summary>
		private static readonly List<IntPtr> _windows = new List<IntPtr>();
		private readonly ManualResetEvent _ready = new ManualResetEvent(false);

		private const uint RID_INPUT = 0x10000003;

		[DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern ushort RegisterClassEx(ref WNDCLASSEX wc);
		[DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr CreateWindowEx(int exStyle, string cls, string name, int style, int x, int y, int w, int h, IntPtr parent, IntPtr menu, IntPtr inst, IntPtr param);
		[DllImport("user32.dll")] private static extern bool DestroyWindow(IntPtr h);
		[DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr DefWindowProc(IntPtr h, uint msg, IntPtr w, IntPtr l);
		[DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetMessage(out MSG m, IntPtr h, uint min, uint max);
		[DllImport("user32.dll")] private static extern bool TranslateMessage(ref MSG m);
		[DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr DispatchMessage(ref MSG m);
		[DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool PostMessage(IntPtr h, uint msg, IntPtr w, IntPtr l);
		[DllImport("user32.dll")] private static extern void PostQuitMessage(int code);
		[DllImport("user32.dll")] private static extern bool RegisterRawInputDevices(RAWINPUTDEVICE[] devs, uint n, uint size);
		[DllImport("user32.dll")] private static extern uint GetRawInputData(IntPtr h, uint cmd, IntPtr data, ref uint size, uint hdrSize);
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr GetModuleHandle(string name);

		public RawMouse(Action<int, int> onMove) {
			Interlocked.Increment(ref _alive);
			_onMove = onMove;
			_thread = new Thread(Run) { IsBackground = true, Name = "IxlarenRawMouse", Priority = ThreadPriority.Highest };
			_thread.Start();
			// Returns after two seconds even if the thread never signals; Run sets the event on
			// both the success and the failure path.
			_ready.WaitOne(2000);
		}

		private void Run() {
			try {
				_proc = WndProc;
				// A unique class name per instance stops RegisterClassEx from failing on a name
				// another instance already registered.
				string cls = "IxlarenRawMouse" + Guid.NewGuid().ToString("N");
				var wc = new WNDCLASSEX {
					Size = (uint)Marshal.SizeOf(typeof(WNDCLASSEX)),
					Proc = Marshal.GetFunctionPointerForDelegate(_proc),
					Instance = GetModuleHandle(null),
					ClassName = cls
				};
				if(RegisterClassEx(ref wc) == 0) return;

				_hwnd = CreateWindowEx(0, cls, "", 0, 0, 0, 0, 0, new IntPtr(-3) /*HWND_MESSAGE*/, IntPtr.Zero, wc.Instance, IntPtr.Zero);
				if(_hwnd == IntPtr.Zero) return;
				IntPtr mine = _hwnd; // Dispose clears _hwnd before the loop ends

				var rid = new RAWINPUTDEVICE {
					UsagePage = 1, Usage = 2, // mouse
					Flags = 0x100 /*INPUTSINK*/,
					Target = _hwnd
				};
				// Registration happens under the same lock as the list update, so the list's last
				// entry matches the window this class registered most recently.
				lock(_windows) { _windows.Add(mine); RegisterRawInputDevices(new[] { rid }, 1, (uint)Marshal.SizeOf(typeof(RAWINPUTDEVICE))); }
				_ready.Set();

				MSG m;
				// GetMessage returns 0 after the quit message posted on WM_DESTROY and -1 on
				// error; either one ends the loop.
				while(GetMessage(out m, IntPtr.Zero, 0, 0) > 0) {
					TranslateMessage(ref m);
					DispatchMessage(ref m);
				}
				lock(_windows) {
					_windows.Remove(mine);
					if(_windows.Count > 0) {
						rid.Target = _windows[_windows.Count - 1];
						RegisterRawInputDevices(new[] { rid }, 1, (uint)Marshal.SizeOf(typeof(RAWINPUTDEVICE)));
					}
				}
				if(Interlocked.Decrement(ref _alive) == 0) {
					var un = new RAWINPUTDEVICE { UsagePage = 1, Usage = 2, Flags = 0x1 /*REMOVE*/, Target = IntPtr.Zero };
					RegisterRawInputDevices(new[] { un }, 1, (uint)Marshal.SizeOf(typeof(RAWINPUTDEVICE)));
				}
				// Marks teardown as done so the finally block does not decrement the count a
				// second time.
				_counted = false;
			} catch { } finally {
				// _counted is still true here only if setup returned early or something threw, so
				// the count still drops by one.
				if(_counted) { _counted = false; Interlocked.Decrement(ref _alive); }
				_ready.Set(); // 실패해도 기다리는 쪽을 2초씩 막지 않도록
			}
		}

		private bool _counted = true;

		private IntPtr WndProc(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam) {
			try {
				if(msg == 0xFF /*WM_INPUT*/) {
					uint size = 0;
					uint hdr = (uint)Marshal.SizeOf(typeof(RAWINPUTHEADER));
					GetRawInputData(lParam, RID_INPUT, IntPtr.Zero, ref size, hdr);
					// The first call only asks for the size; the 1024-byte cap limits the
					// unmanaged buffer.
					if(size > 0 && size < 1024) {
						IntPtr buf = Marshal.AllocHGlobal((int)size);
						try {
							if(GetRawInputData(lParam, RID_INPUT, buf, ref size, hdr) == size) {
								int type = Marshal.ReadInt32(buf, 0); // RAWINPUTHEADER.Type
								if(type == 0) { // RIM_TYPEMOUSE
									// RAWMOUSE: Flags(ushort)는 offset 0, 이후 union(4바이트 정렬) → LastX는 offset 12
									int mouseOff = (int)hdr;
									ushort flags = (ushort)Marshal.ReadInt16(buf, mouseOff);
									if((flags & 0x1) == 0) { // MOUSE_MOVE_ABSOLUTE가 아닌 상대 이동만
										int dx = Marshal.ReadInt32(buf, mouseOff + 12);
										int dy = Marshal.ReadInt32(buf, mouseOff + 16);
										if(dx != 0 || dy != 0) _onMove(dx, dy);
									}
								}
							}
						} finally { Marshal.FreeHGlobal(buf); }
					}
				} else if(msg == 0x10 /*WM_CLOSE*/) {
					// Closing runs on this thread: DestroyWindow sends WM_DESTROY, which posts the
					// quit message that stops the loop in Run.
					DestroyWindow(hwnd); return IntPtr.Zero;
				} else if(msg == 0x2 /*WM_DESTROY*/) {
					PostQuitMessage(0); return IntPtr.Zero;
				}
			} catch { }
			return DefWindowProc(hwnd, msg, wParam, lParam);
		}

		public void Dispose() {
			// Only posts a message, so it works from any thread and does not wait for the loop to
			// end; clearing _hwnd makes a second call do nothing.
			if(_hwnd != IntPtr.Zero) PostMessage(_hwnd, 0x10 /*WM_CLOSE*/, IntPtr.Zero, IntPtr.Zero);
			_hwnd = IntPtr.Zero;
		}

		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		private delegate IntPtr WndProcFn(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct WNDCLASSEX {
			public uint Size, Style;
			public IntPtr Proc;
			public int ClsExtra, WndExtra;
			public IntPtr Instance, Icon, Cursor, Background;
			public string MenuName, ClassName;
			public IntPtr IconSm;
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct MSG { public IntPtr Hwnd; public uint Message; public IntPtr WParam, LParam; public uint Time; public int X, Y; }

		[StructLayout(LayoutKind.Sequential)]
		private struct RAWINPUTDEVICE { public ushort UsagePage, Usage; public uint Flags; public IntPtr Target; }

		[StructLayout(LayoutKind.Sequential)]
		private struct RAWINPUTHEADER { public uint Type, Size; public IntPtr Device, WParam; }
	}
}
