using System;
using System.Runtime.InteropServices;

namespace Ixlaren
{
    // COM vtable 함수 모양. 첫 인수는 개체(this), 이름의 글자 하나가 인수 하나:
    // I int, P IntPtr, L long, Guid ref Guid, Out 다음 것을 out 으로, V 인수 없음.
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int FnV(IntPtr t);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int FnI(IntPtr t, int a);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int FnP(IntPtr t, IntPtr a);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int FnL(IntPtr t, long a);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int FnOutP(IntPtr t, out IntPtr a);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int FnOutI(IntPtr t, out int a);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int FnIP(IntPtr t, int a, IntPtr b);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int FnIPI(IntPtr t, int a, IntPtr b, int c);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int FnIOutP(IntPtr t, int a, out IntPtr b);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int FnIIOutP(IntPtr t, int a, int b, out IntPtr c);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int FnGuidI(IntPtr t, ref Guid k, int a);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int FnGuidL(IntPtr t, ref Guid k, long a);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int FnGuidGuid(IntPtr t, ref Guid k, ref Guid a);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int FnGuidOutI(IntPtr t, ref Guid k, out int a);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int FnGuidOutL(IntPtr t, ref Guid k, out long a);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int FnGuidOutGuid(IntPtr t, ref Guid k, out Guid a);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int FnGuidOutPI(IntPtr t, ref Guid k, out IntPtr a, out int b);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int FnGuidP(IntPtr t, ref Guid k, IntPtr a);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int FnGuidOutP(IntPtr t, ref Guid k, out IntPtr a);
}
