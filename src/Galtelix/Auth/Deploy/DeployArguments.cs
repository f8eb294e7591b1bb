/*
 * Carries the settings one auth API deployment needs; it is filled by an object initializer and
 * then passed whole to the Kubernetes deployment code.
 */
using Pulumi;

namespace Galtelix.Auth.Deploy;

public class DeployArguments
{
    /// <summary>
    /// The default! initializers only silence nullable warnings, so a property left out of the
    /// initializer is still null at run time.
    /// </summary>
    public string ResourceName { get; init; } = default!;
    public string ArtifactRegistry { get; init; } = default!;
    public string ImageName { get; init; } = default!;
    public string ImageVersion { get; init; } = default!;
    public string ProjectName { get; init; } = default!;
    public string OtelCollectorEndpoint { get; init; } = default!;
    public string AccessStore { get; init; } = default!;
    public string AdminSecret { get; init; } = default!;
    public string SigningCert { get; init; } = default!;
    public string ServiceAccount { get; init; } = default!;
    public string Environment { get; init; } = default!;

    /// <summary>
    /// It holds Kubernetes node selector labels as Pulumi inputs and, unlike the strings, has a
    /// setter.
    /// </summary>
    public InputMap<string> NodeSelector { get; set; } = default!;
}
