using System.Collections.Generic;
using Galtelix.Auth.Deploy.Resources.Staging;

namespace Galtelix.Auth.Deploy.Resources.Development;

public static class DeployDevelopmentResources
{
    /// <summary>
    /// The stack without the "v2" suffix: the staging settings and manager, with the unsuffixed
    /// secret layout (no postFix).
    /// </summary>
    public static Dictionary<string, object?> Initialize(Pulumi.Config config) =>
        DeployStagingResourcesV2.Initialize(config, "development-auth-api", postFix: "");
}
