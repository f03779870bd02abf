/*
 * Resource dictionary filled from its paired XAML markup when the constructor calls
 * InitializeComponent.
 */
namespace SecureVault.MAUI.Themes;

public partial class LightDictionary : ResourceDictionary
{
    public LightDictionary()
    {
        InitializeComponent();
    }
}
