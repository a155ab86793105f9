// Stand-in for Xceed's Extended WPF Toolkit: the kind of a WizardPage.
namespace Xceed.Wpf.Toolkit
{
    /// <summary>
    /// Lacks Blank, which Xceed's WizardPageType also has.
    /// </summary>
    public enum WizardPageType
    {
        Exterior,
        Interior
    }
}
