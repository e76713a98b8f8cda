using System.Text.Json.Serialization;

namespace RoslynAstCli.Model;

/// <summary>
/// One statically-determined DI registration (AddScoped/AddSingleton/AddTransient).
/// Marked <see cref="StaticallyDetermined"/> only when the implementation type is a
/// concrete type we could resolve; factory-lambda registrations are flagged false.
/// </summary>
public sealed class DependencyRegistrationNode
{
    [JsonPropertyName("serviceType")] public string ServiceType { get; set; } = null!;
    [JsonPropertyName("implementationType")] public string ImplementationType { get; set; } = null!;
    [JsonPropertyName("lifetime")] public string Lifetime { get; set; } = null!;
    [JsonPropertyName("registrationSource")] public string RegistrationSource { get; set; } = null!;
    /// <summary>
    /// The JSON key is "statisticallyDetermined" while the property is StaticallyDetermined;
    /// consumers read the key, so renaming either side changes the wire contract.
    /// </summary>
    [JsonPropertyName("statisticallyDetermined")] public bool StaticallyDetermined { get; set; } = true;
}
