using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using SecureVault.Shared.Services;

namespace SecureVault.WPF.Services;

/// <summary>Turns an exception into a short message for the user, by the kind of failure.</summary>
public static class ErrorMessages
{
    /// <param name="context">Where it happened; written to the debug output with the details.</param>
    public static string Friendly(Exception ex, string context)
    {
        System.Diagnostics.Debug.WriteLine($"[{context}] {ex}");
        return ex switch
        {
            HttpRequestException or System.Net.Sockets.SocketException or TaskCanceledException
                => Loc.T("Nepodarilo sa spojiť so serverom. Skontroluj pripojenie na internet a skús to znova."),
            UnauthorizedAccessException
                => Loc.T("K súboru nie je prístup. Skontroluj oprávnenia alebo či ho nepoužíva iný program."),
            IOException
                => Loc.T("Súbor sa nepodarilo prečítať ani zapísať: {0}", ex.Message),
            CryptographicException or InvalidDataException
                => Loc.T("Dáta sa nepodarilo dešifrovať — nesprávny kľúč alebo poškodený súbor."),
            _ => Loc.T("Nastala neočakávaná chyba: {0}", ex.Message),
        };
    }
}
