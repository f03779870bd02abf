/*
 * Resource dictionary whose constructor loads its XAML-defined resources by calling
 * InitializeComponent.
 */
namespace SecureVault.MAUI.Themes;

public partial class DarkDictionary : ResourceDictionary
{
    public DarkDictionary()
    {
        InitializeComponent();
    }
}
