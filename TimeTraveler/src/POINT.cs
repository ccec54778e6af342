/*
 * Holds an x, y pair of ints in sequential layout, embedded in MSG.
 */
namespace TimeTraveler
{
    using System.Runtime.InteropServices;

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int x;
        public int y;
    };
}
