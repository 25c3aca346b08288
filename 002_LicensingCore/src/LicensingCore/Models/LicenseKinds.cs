namespace LicensingCore.Models;

/// <summary>Offline envelope wire: <c>lic_kind</c> inside Enc_16b <c>plaintext.json</c>.</summary>
public static class LicenseKinds
{
    /// <summary>Product-local offline license (validated by the product executable).</summary>
    public const string Local = "local";

    /// <summary>Product-server session license (heartbeat / force-logout wrap).</summary>
    public const string ServerProduct = "server_product";
}
