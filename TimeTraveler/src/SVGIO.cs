namespace TimeTraveler
{
    /// <summary>Defines values for multiple item selections.</summary>
    public enum SVGIO : uint
    {
        /// <summary>Returns the category of view that produced this object, such as desktop or Control Panel.</summary>
        SVGIO_BACKGROUND = 0,

        /// <summary>Returns selected items.</summary>
        SVGIO_SELECTION = 1,

        /// <summary>Returns all items, including both hidden and checked.</summary>
        SVGIO_ALLVIEW = 2,

        /// <summary>Returns checked items only.</summary>
        SVGIO_CHECKED = 3,

        /// <summary>Get the type flag out of the flags.</summary>
        SVGIO_TYPE_MASK = 0xF,

        /// <summary>Returns the view order instead of item order.</summary>
        SVGIO_FLAG_VIEWORDER = 0x80000000,
    }
}
