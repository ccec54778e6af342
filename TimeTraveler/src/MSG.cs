namespace TimeTraveler
{
    using System.Runtime.InteropServices;

    //This MSG struct structure is declared to use a System.StructLayout(LayoutKind.Sequential) attribute
    //which sets a sequential layout in memory for the fields of the MSG struct
    //this is useful for APIs that require unmanaged code to pass structures as parameters 

    [StructLayout(LayoutKind.Sequential)]
    public struct MSG
    {
        /// <summary>
        /// Field order and types must stay as they are, because sequential layout makes the memory
        /// image line up field by field with what native calls expect.
        /// </summary>
        public System.IntPtr hwnd;
        public uint message;
        public System.UIntPtr wParam;
        public System.IntPtr lParam;
        public uint time;
        public POINT pt;
    }
}
