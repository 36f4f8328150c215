/*
 * Turns blur-behind on or off for a WPF window by handing an accent policy to user32's
 * SetWindowCompositionAttribute. The policy is copied into unmanaged memory, and its pointer and
 * size travel in the attribute data.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Lupa.Services;

public static class GlassEffect
{
    [StructLayout(LayoutKind.Sequential)]
    struct AccentPolicy
    {
        public int AccentState;
        public int AccentFlags;
        public uint GradientColor;
        public int AnimationId;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct WindowCompositionAttribData
    {
        public int Attribute;
        public nint Data;
        public int SizeOfData;
    }

    [DllImport("user32.dll", EntryPoint = "SetWindowCompositionAttribute")]
    static extern int SetWindowCompositionAttribute(nint hwnd, ref WindowCompositionAttribData data);

    const int WcaAccentPolicy = 19;
    const int AccentDisabled = 0;        // размытие выключено
    const int AccentEnableBlurBehind = 3; // ACCENT_ENABLE_BLURBEHIND

    public static void SetBlur(Window window, bool isEnabled)
    {
        var handle = new WindowInteropHelper(window).Handle;
        // The handle stays zero until the window's native window exists, so a call made before
        // that has no effect.
        if (handle == nint.Zero) return;

        var accent = new AccentPolicy { AccentState = isEnabled ? AccentEnableBlurBehind : AccentDisabled };
        
        // SizeOfData must equal the marshaled struct size, so that same size also sizes the
        // allocation.
        var accentStructSize = Marshal.SizeOf(accent);
        var accentPtr = Marshal.AllocHGlobal(accentStructSize);
        try
        {
            Marshal.StructureToPtr(accent, accentPtr, false);

            var data = new WindowCompositionAttribData
            {
                Attribute = WcaAccentPolicy,
                Data = accentPtr,
                SizeOfData = accentStructSize,
            };
            SetWindowCompositionAttribute(handle, ref data);
        }
        finally
        {
            // Freed in finally so the buffer is released even when the call throws; the call's
            // result is not checked.
            Marshal.FreeHGlobal(accentPtr);
        }
    }
}
