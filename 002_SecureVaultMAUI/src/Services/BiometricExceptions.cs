/*
 * Declares exception types for biometric failures. Only BiometricDiagnosticException carries data:
 * a Detail string that is also its Message.
 */
namespace SecureVault.MAUI.Services;

public sealed class BiometricInvalidatedException : Exception
{
}

public sealed class BiometricStrongUnavailableException : Exception { }

public sealed class BiometricSetupCancelledException : Exception { }

public sealed class BiometricDiagnosticException : Exception
{
    public BiometricDiagnosticException(string detail) : base(detail) { Detail = detail; }
    public string Detail { get; }
}
