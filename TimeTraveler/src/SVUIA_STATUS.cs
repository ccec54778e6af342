namespace TimeTraveler
{
    /// <summary>Defines values that describe the activation state of a Shell view.</summary>
    public enum SVUIA_STATUS
    {
        /// <summary>The view is being deactivated.</summary>
        SVUIA_DEACTIVATE = 0,

        /// <summary>The view is being activated, but does not have the focus.</summary>
        SVUIA_ACTIVATE_NOFOCUS,

        /// <summary>The view is being activated, and has the focus as well.</summary>
        SVUIA_ACTIVATE_FOCUS,

        /// <summary>In-place activation.</summary>
        SVUIA_INPLACEACTIVATE
    }
}
