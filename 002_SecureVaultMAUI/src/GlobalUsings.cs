global using SecureVault.MAUI.Converters;
