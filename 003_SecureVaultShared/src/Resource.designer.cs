namespace SecureVault.Shared {
    public class Resource : _Microsoft.Android.Resource.Designer.Resource { }
}
