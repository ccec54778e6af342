// Stand-in for WPF's WindowsFormsIntegration assembly, which Mono lacks: ElementHost, the Windows
// Forms control that hosts a WPF element. The band's controls hold one with no element in it.
namespace System.Windows.Forms.Integration
{
    public class ElementHost : Control
    {
        /// <summary>The hosted WPF element; the band sets none.</summary>
        public object Child { get; set; }
    }
}
