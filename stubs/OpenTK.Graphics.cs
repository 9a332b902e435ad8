// Stand-in for OpenTK.Graphics.OpenGL4 and OpenTK.Windowing (OpenTK 4 is not served here): a plain
// replacement with only the members this program calls. No GL context exists, so nothing is drawn:
// Gen*/Create* hand out fresh non-zero handles, status queries report success, info logs are
// empty, and every other call does nothing. Enum values are the OpenGL constants.
#nullable enable
using System;
using System.Threading;
using OpenTK.Mathematics;
using OpenTK.Windowing.Common;

namespace OpenTK.Graphics.OpenGL4
{
    public enum BufferTarget { ArrayBuffer = 0x8892 }
    public enum BufferUsageHint { DynamicDraw = 0x88E8 }
    [Flags] public enum ClearBufferMask { DepthBufferBit = 0x0100, ColorBufferBit = 0x4000 }
    public enum EnableCap { DepthTest = 0x0B71 }
    public enum GetProgramParameterName { LinkStatus = 0x8B82 }
    public enum PrimitiveType { Triangles = 0x0004 }
    public enum ShaderParameter { CompileStatus = 0x8B81 }
    public enum ShaderType { FragmentShader = 0x8B30, VertexShader = 0x8B31 }
    public enum TextureTarget { Texture2D = 0x0DE1 }
    public enum TextureUnit { Texture0 = 0x84C0 }
    public enum VertexAttribPointerType { Float = 0x1406 }
    public enum PixelInternalFormat { Rgba = 0x1908 }
    public enum PixelFormat { Rgba = 0x1908 }
    public enum PixelType { UnsignedByte = 0x1401 }
    public enum TextureParameterName { TextureMagFilter = 0x2800, TextureMinFilter = 0x2801, TextureWrapS = 0x2802, TextureWrapT = 0x2803 }
    public enum TextureMinFilter { Linear = 0x2601 }
    public enum TextureWrapMode { Repeat = 0x2901 }

    public static class GL
    {
        private static int _lastHandle;

        private static int NextHandle() => Interlocked.Increment(ref _lastHandle);

        public static int GenBuffer() => NextHandle();
        public static int GenVertexArray() => NextHandle();
        public static int CreateShader(ShaderType type) => NextHandle();
        public static int CreateProgram() => NextHandle();

        /// <summary>
        /// Real OpenTK asks the driver and gives 0 when the source failed to compile; this stub
        /// ignores the shader and the parameter, so a shader with errors still counts as compiled
        /// and its empty log is never read.
        /// </summary>
        public static void GetShader(int shader, ShaderParameter parameter, out int value) => value = 1;
        public static void GetProgram(int program, GetProgramParameterName parameter, out int value) => value = 1;
        public static string GetShaderInfoLog(int shader) => "";
        public static string GetProgramInfoLog(int program) => "";
        /// <summary>Always -1, GL's "no such uniform", which the Uniform* calls ignore.</summary>
        public static int GetUniformLocation(int program, string name) => -1;

        public static void ShaderSource(int shader, string source) { }
        public static void CompileShader(int shader) { }
        public static void AttachShader(int program, int shader) { }
        public static void LinkProgram(int program) { }
        public static void UseProgram(int program) { }
        public static void DeleteShader(int shader) { }
        public static void DeleteProgram(int program) { }

        public static void BindBuffer(BufferTarget target, int buffer) { }
        public static void BufferData<T>(BufferTarget target, int size, T[] data, BufferUsageHint usage) where T : struct { }
        public static void DeleteBuffer(int buffer) { }
        public static void BindVertexArray(int array) { }
        public static void DeleteVertexArray(int array) { }
        public static void VertexAttribPointer(int index, int size, VertexAttribPointerType type, bool normalized, int stride, int offset) { }
        public static void EnableVertexAttribArray(int index) { }

        public static void ActiveTexture(TextureUnit unit) { }
        public static void BindTexture(TextureTarget target, int texture) { }
        public static int GenTexture() => NextHandle();
        public static void TexImage2D<T>(TextureTarget target, int level, PixelInternalFormat internalformat, int width, int height, int border, PixelFormat format, PixelType type, T[] pixels) where T : struct { }
        public static void TexParameter(TextureTarget target, TextureParameterName name, int value) { }

        public static void Uniform1(int location, int value) { }
        public static void Uniform1(int location, float value) { }
        public static void Uniform2(int location, Vector2 value) { }
        public static void Uniform3(int location, Vector3 value) { }
        public static void UniformMatrix4(int location, bool transpose, ref Matrix4 matrix) { }

        public static void Enable(EnableCap cap) { }
        public static void Disable(EnableCap cap) { }
        public static void DepthMask(bool flag) { }
        public static void DrawArrays(PrimitiveType mode, int first, int count) { }
        public static void ClearColor(float red, float green, float blue, float alpha) { }
        public static void Clear(ClearBufferMask mask) { }
        public static void Viewport(int x, int y, int width, int height) { }
    }
}

namespace OpenTK.Windowing.Common
{
    public readonly struct FrameEventArgs(double time)
    {
        /// <summary>Seconds since the previous frame.</summary>
        public double Time { get; } = time;
    }

    public readonly struct ResizeEventArgs(int width, int height)
    {
        public int Width { get; } = width;
        public int Height { get; } = height;
    }

    public readonly struct MouseButtonEventArgs(OpenTK.Windowing.GraphicsLibraryFramework.MouseButton button)
    {
        public OpenTK.Windowing.GraphicsLibraryFramework.MouseButton Button { get; } = button;
    }

    public readonly struct MouseMoveEventArgs(Vector2 position, Vector2 delta)
    {
        public Vector2 Position { get; } = position;
        public Vector2 Delta { get; } = delta;
    }

    public readonly struct MouseWheelEventArgs(Vector2 offset)
    {
        public Vector2 Offset { get; } = offset;
        public float OffsetY => Offset.Y;
    }
}

namespace OpenTK.Windowing.GraphicsLibraryFramework
{
    public enum MouseButton { Left = 0, Right = 1, Middle = 2 }
    public enum Keys { A = 65, D = 68, E = 69, Q = 81, S = 83, W = 87, LeftShift = 340, LeftControl = 341 }

    /// <summary>No keyboard exists here, so no key is ever down.</summary>
    public sealed class KeyboardState
    {
        public bool IsKeyDown(Keys key) => false;
    }

    /// <summary>No mouse exists here: no button is down and the position stays at the origin.</summary>
    public sealed class MouseState
    {
        public Vector2 Position { get; set; }
        public bool IsButtonDown(MouseButton button) => false;
    }
}

namespace OpenTK.Windowing.Desktop
{
    public sealed class GameWindowSettings
    {
        public static GameWindowSettings Default => new();
    }

    public sealed class NativeWindowSettings
    {
        public string Title { get; set; } = "";
        public Vector2i ClientSize { get; set; } = new(640, 360);
    }

    /// <summary>
    /// A window that never opens: no frame events are raised, though a subclass may still call the
    /// On* methods itself.
    /// </summary>
    public class GameWindow : IDisposable
    {
        /// <summary>
        /// Real OpenTK creates the native window and its GL context here and throws if it cannot;
        /// this stub only copies ClientSize, and ignores Title and the game window settings.
        /// </summary>
        public GameWindow(GameWindowSettings gameWindowSettings, NativeWindowSettings nativeWindowSettings)
        {
            ClientSize = nativeWindowSettings.ClientSize;
        }

        /// <summary>
        /// In OpenTK, setting this resizes the window, which in turn raises OnResize; here the
        /// value is only stored and nothing is raised.
        /// </summary>
        public Vector2i ClientSize { get; set; }
        /// <summary>
        /// In OpenTK, this shows or hides the window; here it is a plain stored flag with no
        /// effect.
        /// </summary>
        public bool IsVisible { get; set; }
        /// <summary>Native window handle for reparenting; there is no native window, so zero.</summary>
        public IntPtr Handle => IntPtr.Zero;

        protected virtual void OnLoad() { }
        protected virtual void OnRenderFrame(FrameEventArgs args) { }
        protected virtual void OnUpdateFrame(FrameEventArgs args) { }
        protected virtual void OnResize(ResizeEventArgs args) { }
        protected virtual void OnMouseDown(MouseButtonEventArgs args) { }
        protected virtual void OnMouseMove(MouseMoveEventArgs args) { }
        protected virtual void OnMouseWheel(MouseWheelEventArgs args) { }

        public OpenTK.Windowing.GraphicsLibraryFramework.KeyboardState KeyboardState { get; } = new();
        public OpenTK.Windowing.GraphicsLibraryFramework.MouseState MouseState { get; } = new();

        public void MakeCurrent() { }
        public void SwapBuffers() { }
        public virtual void Dispose() { }
    }
}
