using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Braridex.IO.WinApi
{
    // User32.dll
    // ref: https://docs.microsoft.com/en-us/windows/win32/api/winuser/
    internal static class User32
    {
        const string LIB_NAME = "user32.dll";

        #region Layered windows
        [StructLayout(LayoutKind.Sequential)]
        public struct Size
        {
            public int Width;
            public int Height;

            public Size(int width, int height)
            {
                Width = width;
                Height = height;
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct Point
        {
            public int X;
            public int Y;

            public Point(int x, int y)
            {
                X = x;
                Y = y;
            }
        }

        public enum BlendOperation : byte
        {
            SrcOver = 0x00
        }

        [Flags]
        public enum AlphaFormatFlags : byte
        {
            SrcAlpha = 0x01
        }

        // ref: https://docs.microsoft.com/en-us/windows/win32/api/wingdi/ns-wingdi-blendfunction
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct BlendFunction
        {
            public BlendOperation BlendOperation;
            public byte BlendFlags;
            public byte SourceConstantAlpha;
            public AlphaFormatFlags AlphaFormat;
        }

        [Flags]
        public enum UpdateLayeredWindowFlags : uint
        {
            Alpha = 0x00000002
        }

        [DllImport(LIB_NAME)]
        public static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport(LIB_NAME)]
        public static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        [DllImport(LIB_NAME, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool UpdateLayeredWindow(IntPtr hwnd, IntPtr hdcDst, ref Point pptDst, ref Size psize,
            IntPtr hdcSrc, ref Point pptSrc, uint crKey, ref BlendFunction pblend, UpdateLayeredWindowFlags dwFlags);
        #endregion Layered windows

        #region WinEvents
        // ref: https://docs.microsoft.com/en-us/windows/win32/winauto/event-constants
        public enum WinEvent : uint
        {
            SystemForeground = 0x0003,
            SystemMenuStart = 0x0004,
            SystemMenuPopupStart = 0x0006,
            ObjectShow = 0x8002,
            ObjectReorder = 0x8004,
            ObjectUncloaked = 0x8018
        }

        [Flags]
        public enum WinEventFlags : uint
        {
            OutOfContext = 0x0000
        }

        public enum WinEventObjectId : int
        {
            OBJID_WINDOW = 0
        }

        private delegate void WinEventProc(IntPtr hWinEventHook, WinEvent eventType, IntPtr hwnd,
            WinEventObjectId idObject, int idChild, uint idEventThread, uint dwmsEventTime);

        [DllImport(LIB_NAME)]
        private static extern IntPtr SetWinEventHook(WinEvent eventMin, WinEvent eventMax, IntPtr hmodWinEventProc,
            WinEventProc pfnWinEventProc, uint idProcess, uint idThread, WinEventFlags dwFlags);

        [DllImport(LIB_NAME)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool UnhookWinEvent(IntPtr hWinEventHook);

        /// <summary>
        /// Hooks a range of WinEvents for as long as it lives; callbacks arrive through the message
        /// loop of the thread that created it.
        /// </summary>
        public sealed class WinEventHookHandler : IDisposable
        {
            /// <summary>
            /// Kept in a field so the collector does not free the callback while it is hooked.
            /// </summary>
            private readonly WinEventProc proc;
            private IntPtr hook;

            public WinEventHookHandler(WinEvent eventMin, WinEvent eventMax,
                Action<WinEvent, IntPtr, WinEventObjectId> handler, WinEventFlags flags)
            {
                proc = (hWinEventHook, eventType, hwnd, idObject, idChild, idEventThread, dwmsEventTime) =>
                    handler(eventType, hwnd, idObject);
                hook = SetWinEventHook(eventMin, eventMax, IntPtr.Zero, proc, 0, 0, flags);
            }

            public bool IsRegistered => hook != IntPtr.Zero;

            public void Dispose()
            {
                if (!IsRegistered)
                    return;
                UnhookWinEvent(hook);
                hook = IntPtr.Zero;
            }
        }
        #endregion WinEvents

        #region Input
        // ref: https://docs.microsoft.com/en-us/windows/win32/api/winuser/ns-winuser-mouseinput
        [Flags]
        public enum MouseEventFlags : uint
        {
            Move = 0x0001,
            LeftDown = 0x0002,
            LeftUp = 0x0004,
            RightDown = 0x0008,
            RightUp = 0x0010,
            MiddleDown = 0x0020,
            MiddleUp = 0x0040,
            Absolute = 0x8000
        }

        [Flags]
        private enum KeyEventFlags : uint
        {
            KeyUp = 0x0002,
            Unicode = 0x0004
        }

        private enum InputType : uint
        {
            Mouse = 0,
            Keyboard = 1
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct MouseInput
        {
            public int X;
            public int Y;
            public uint MouseData;
            public MouseEventFlags Flags;
            public uint Time;
            public IntPtr ExtraInfo;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct KeyboardInput
        {
            public ushort VirtualKey;
            public ushort ScanCode;
            public KeyEventFlags Flags;
            public uint Time;
            public IntPtr ExtraInfo;
        }

        [StructLayout(LayoutKind.Explicit)]
        private struct InputUnion
        {
            [FieldOffset(0)]
            public MouseInput Mouse;
            [FieldOffset(0)]
            public KeyboardInput Keyboard;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct Input
        {
            public InputType Type;
            public InputUnion Data;
        }

        [DllImport(LIB_NAME, SetLastError = true)]
        private static extern uint SendInput(uint nInputs, Input[] pInputs, int cbSize);

        [DllImport(LIB_NAME, EntryPoint = "GetAsyncKeyState")]
        private static extern short GetAsyncKeyStateNative(int vKey);

        private static bool SendInput(Input input)
        {
            return SendInput(1, new[] { input }, Marshal.SizeOf(typeof(Input))) == 1;
        }

        /// <summary>
        /// Sends a mouse event. x and y are fractions of the primary monitor; press and move put
        /// the pointer there, a release leaves it where it is.
        /// </summary>
        public static bool SendMouseEvent(float x, float y, MouseEventFlags flags)
        {
            var input = new Input { Type = InputType.Mouse };
            input.Data.Mouse.Flags = flags;

            if ((flags & (MouseEventFlags.LeftUp | MouseEventFlags.MiddleUp | MouseEventFlags.RightUp)) == 0)
            {
                // Absolute coordinates are normalised to 0..65535.
                input.Data.Mouse.X = (int)(x * 65535);
                input.Data.Mouse.Y = (int)(y * 65535);
                input.Data.Mouse.Flags |= MouseEventFlags.Move | MouseEventFlags.Absolute;
            }

            return SendInput(input);
        }

        /// <summary>
        /// Types a character as a Unicode key.
        /// </summary>
        public static bool SendKeyboardEvent(char character, bool isRelease)
        {
            var input = new Input { Type = InputType.Keyboard };
            input.Data.Keyboard.ScanCode = character;
            input.Data.Keyboard.Flags = KeyEventFlags.Unicode | (isRelease ? KeyEventFlags.KeyUp : 0);
            return SendInput(input);
        }

        /// <summary>
        /// Presses or releases a virtual key.
        /// </summary>
        public static bool SendKeyboardEvent(ushort virtualKey, bool isRelease)
        {
            var input = new Input { Type = InputType.Keyboard };
            input.Data.Keyboard.VirtualKey = virtualKey;
            input.Data.Keyboard.Flags = isRelease ? KeyEventFlags.KeyUp : 0;
            return SendInput(input);
        }

        /// <summary>
        /// Whether the key is down now.
        /// </summary>
        public static bool GetAsyncKeyState(Keys key)
        {
            return (GetAsyncKeyStateNative((int)key) & 0x8000) != 0;
        }
        #endregion Input

        #region Monitors
        public enum MonitorDefaultTo : uint
        {
            Nearest = 0x00000002
        }

        [DllImport(LIB_NAME)]
        public static extern IntPtr GetForegroundWindow();

        [DllImport(LIB_NAME)]
        public static extern IntPtr MonitorFromWindow(IntPtr hwnd, MonitorDefaultTo dwFlags);
        #endregion Monitors
    }
}
