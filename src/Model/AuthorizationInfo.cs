using System.Text.Json.Serialization;

namespace RoslynAstCli.Model;

/// <summary>
/// Authorization of a controller, action or endpoint, from <c>[Authorize]</c>,
/// <c>[AllowAnonymous]</c> and the minimal API fluent chain.
/// </summary>
public sealed class AuthorizationInfo
{
    [JsonPropertyName("requiresAuthorization")] public bool RequiresAuthorization { get; set; }
    [JsonPropertyName("allowAnonymous")] public bool AllowAnonymous { get; set; }
    [JsonPropertyName("policies")] public List<string> Policies { get; set; } = new();
    [JsonPropertyName("roles")] public List<string> Roles { get; set; } = new();
    [JsonPropertyName("authenticationSchemes")] public List<string> AuthenticationSchemes { get; set; } = new();
}
