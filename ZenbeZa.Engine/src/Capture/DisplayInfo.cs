namespace ZenbeZa.Engine.Capture;

/// <summary>An attached display: Index counts attached outputs in enumeration order.</summary>
public sealed record DisplayInfo(int Index, string DeviceName, int Left, int Top, int Width, int Height, bool Primary);

/// <summary>Cursor image as 32-bit BGRA with real alpha, and its hot spot.</summary>
public sealed record PointerShape(int Width, int Height, int HotX, int HotY, byte[] Bgra);
