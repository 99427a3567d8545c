using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Ixlaren {
	// 성능 모드. 화면으로 받아 보는 게 주라서 내 PC가 에너지 절약을 하면 보는 쪽이 낮게 나온다.
	internal static class Perf {
		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool SetProcessInformation(IntPtr h, int cls, ref PROCESS_POWER_THROTTLING_STATE info, int size);

		private struct PROCESS_POWER_THROTTLING_STATE { public uint Version, ControlMask, StateMask; }

		// 프로세스의 전력 쓰로틀을 끄고 우선순위를 올린다
		public static void NoThrottle() {
			try {
				// ControlMask selects which throttles to control and StateMask 0 leaves them off.
				var s = new PROCESS_POWER_THROTTLING_STATE { Version = 1, ControlMask = 0x5, StateMask = 0 }; // 0x1 실행 속도 + 0x4 타이머 정밀도, 상태 0으로 꺼버림
				// 4 is the information class for power throttling; failures are swallowed so
				// startup continues on systems without it.
				SetProcessInformation(Process.GetCurrentProcess().Handle, 4 /* ProcessPowerThrottling */, ref s, Marshal.SizeOf(typeof(PROCESS_POWER_THROTTLING_STATE)));
			} catch { }
			// Raising priority is attempted separately so a failure above does not skip it.
			try { Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.AboveNormal; } catch { }
		}

		// MMCSS. 지금 스레드를 주어진 작업 종류로 등록해 시간을 배정받게 한다
		[DllImport("avrt.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern IntPtr AvSetMmThreadCharacteristics(string task, ref uint index);

		public static void Mmcss(string task) {
			// The returned handle is not kept, so the registration lasts for the life of the
			// calling thread.
			try { uint i = 0; AvSetMmThreadCharacteristics(task, ref i); } catch { }
		}
	}
}
