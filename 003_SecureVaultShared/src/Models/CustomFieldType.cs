namespace SecureVault.Shared.Models;

/// <summary>Custom field types.</summary>
public enum CustomFieldType
{
    /// <summary>Plain single-line text.</summary>
    Text,
    /// <summary>Password or other secret.</summary>
    Secret,
    /// <summary>Multi-line plain text.</summary>
    Multiline,
    /// <summary>URL.</summary>
    Url,
    /// <summary>Email address.</summary>
    Email,
    /// <summary>Phone number.</summary>
    Phone,
    /// <summary>Numeric value.</summary>
    Number,
    /// <summary>Date.</summary>
    Date,
    /// <summary>Fixed choice.</summary>
    Choice,
    /// <summary>TOTP 2FA code generation secret.</summary>
    Totp,
    /// <summary>Structured login field.</summary>
    Login,
    /// <summary>Attached file.</summary>
    Attachment,

    // The names the WPF and MAUI pages use for the members above, with the same stored values.
    Password = Secret,
    Pin = Secret,
    Note = Multiline,
    MultilineText = Multiline,
    Select = Choice,
    TotpKey = Totp,
    Credentials = Login,
    File = Attachment,
}
