using GameVaultX;

namespace ValriVex.Core;

/// <summary>
/// Settings for Program.AuthLogin: the license API address, by default GvxAuth's setting
/// (the GVX_API_URL environment variable, else the product's server).
/// </summary>
public sealed class AuthConfig
{
    public string ApiUrl = GvxAuth.ApiUrl;
}
