namespace Frontier.Accessible;

/// <summary>
/// On net48 nint does not expose IntPtr's members; these give NativeRichEditOutput the two it uses.
/// </summary>
internal static class NativeIntegerCompat
{
    extension(nint)
    {
        public static nint Zero => IntPtr.Zero;
    }

    extension(nint value)
    {
        public int ToInt32() => ((IntPtr)value).ToInt32();
    }
}
