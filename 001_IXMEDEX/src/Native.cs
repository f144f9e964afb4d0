namespace IXMEDEX.Core;

public static class Native
{
    public struct POINT { public int X, Y; }
    public struct RECT { public int Left, Top, Right, Bottom; }
}
