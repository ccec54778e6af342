/*
 * Windows Forms list view that takes the Explorer visual theme when its handle is created and can
 * show a sort arrow in one column header. SetSortIcon gets the native header control from the
 * list, then reads, edits and writes back each column's header format flags.
 */
using System;
using System.CodeDom.Compiler;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace TimeTraveler
{
    //
    // List view drawn with the explorer visual theme
    //
    public class ListView : System.Windows.Forms.ListView
    {
        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
        private static extern int SetWindowTheme(IntPtr handle, string appName, string subIdList);

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr handle, uint message, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// This overload passes HDITEM by reference, so the header control can fill the structure
        /// on a get and read it on a set.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr handle, uint message, IntPtr wParam, ref HDITEM item);

        /// <summary>
        /// Win32 list-view and header message and flag values, used as named.
        /// </summary>
        private const uint LVM_GETHEADER = 0x101F;
        private const uint HDM_GETITEM = 0x120B;
        private const uint HDM_SETITEM = 0x120C;
        private const uint HDI_FORMAT = 0x0004;
        private const int HDF_SORTDOWN = 0x0200;
        private const int HDF_SORTUP = 0x0400;

        /// <summary>
        /// Field order and types must match the native header item layout, since the structure is
        /// marshalled by reference.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct HDITEM
        {
            public uint mask;
            public int cxy;
            public IntPtr pszText;
            public IntPtr hbm;
            public int cchTextMax;
            public int fmt;
            public IntPtr lParam;
            public int iImage;
            public int iOrder;
            public uint type;
            public IntPtr pvFilter;
            public uint state;
        }

        /// <summary>
        /// Shows the sort arrow of the given order in the header of that column, and none in the
        /// others.
        /// </summary>
        public void SetSortIcon(int column, SortOrder order)
        {
            // If no header handle comes back, the loop does not run and no column changes.
            IntPtr header = SendMessage(Handle, LVM_GETHEADER, IntPtr.Zero, IntPtr.Zero);
            for (int i = 0; header != IntPtr.Zero && i < Columns.Count; i++)
            {
                HDITEM item = new HDITEM();
                // HDI_FORMAT limits the get and the set to the fmt field.
                item.mask = HDI_FORMAT;
                SendMessage(header, HDM_GETITEM, (IntPtr)i, ref item);
                // Both arrow bits are cleared while other format bits are kept, so SortOrder.None
                // or a column outside the range removes every arrow; for column 2 ascending in
                // four columns, only column 2 gets HDF_SORTUP.
                item.fmt &= ~(HDF_SORTDOWN | HDF_SORTUP);
                if (i == column && order == SortOrder.Ascending)
                {
                    item.fmt |= HDF_SORTUP;
                }
                else if (i == column && order == SortOrder.Descending)
                {
                    item.fmt |= HDF_SORTDOWN;
                }
                SendMessage(header, HDM_SETITEM, (IntPtr)i, ref item);
            }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);

            // Runs after the base call so the handle exists, and again whenever the handle is
            // recreated.
            SetWindowTheme(Handle, "explorer", null);
        }
    }   // End of class ListView

}   // End of namespace TimeTraveler
