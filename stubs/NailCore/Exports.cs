// The stand-in for the mail engine nail_core: the two
// exports MailCore declares, nail_core_invoke and nail_core_free_string.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace NailCore;

public static unsafe class Exports
{
    [UnmanagedCallersOnly(EntryPoint = "nail_core_invoke", CallConvs = [typeof(CallConvCdecl)])]
    public static IntPtr Invoke(byte* cachePath, byte* requestJson)
    {
        var reply = Engine.Invoke(Marshal.PtrToStringUTF8((IntPtr)cachePath) ?? "", Marshal.PtrToStringUTF8((IntPtr)requestJson) ?? "");
        return Marshal.StringToCoTaskMemUTF8(reply);
    }

    [UnmanagedCallersOnly(EntryPoint = "nail_core_free_string", CallConvs = [typeof(CallConvCdecl)])]
    public static void Free(IntPtr value) => Marshal.FreeCoTaskMem(value);
}
