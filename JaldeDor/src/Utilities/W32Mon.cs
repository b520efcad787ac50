/*
 * Sequential-layout structs of plain int and uint fields, shaped like Win32 point, rectangle and
 * monitor-information records for interop.
 */
namespace JaldeDor.Utilities;
internal struct W32Point
{
  public int X;
  public int Y;
}

internal struct W32Rect
{
  public int Left;
  public int Top;
  public int Right;
  public int Bottom;
}

internal struct W32MonitorInfo
{
  public int Size;
  public W32Rect Monitor;
  public W32Rect WorkArea;
  public uint Flags;
}
