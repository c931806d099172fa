using System.Windows.Forms;

namespace InstallWizard.Controls
{
    /// <summary>
    /// The WizardPageStyle type enumerates the visual styles
    /// available for WizardPage controls.
    /// </summary>
    public enum WizardPageStyle
    {
        /// <summary>
        /// This value indicates a standard white page containing
        /// the standard page header.
        /// </summary>
        Standard,

        /// <summary>
        /// This value indicates a specialized style for a welcome
        /// page containing no page header, a watermark, additional
        /// graphics and large, opaque text.
        /// </summary>
        Welcome,

        /// <summary>
        /// This value indicates a specialized style for a finish
        /// page containing no page header, a watermark, additional
        /// graphics and large, opaque text.
        /// </summary>
        Finish,

        /// <summary>
        /// This value indicates a custom page, presumably with a
        /// non-standard header and other UI. When set, derived
        /// classes can show other UI and shift the client area down
        /// into the area previously occupied by the standard
        /// header. Standard pages set to Custom will appear with
        /// white space at the top of the page.
        /// </summary>
        Custom
    }
}
