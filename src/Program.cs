/*
 * Entry point for the Pulumi program, which picks the resources and outputs to deploy from the
 * current stack name, with one initializer for each supported stack.
 */
using System;
using System.Threading.Tasks;
using Pulumi;
using Pulumi.Kubernetes;
using Pulumi.Kubernetes.Apps.V1;
using Pulumi.Kubernetes.Types.Inputs.Apps.V1;
using Pulumi.Kubernetes.Types.Inputs.Core.V1;
using Pulumi.Kubernetes.Types.Inputs.Meta.V1;
using Galtelix.Auth.Deploy.Resources.Development;
using Galtelix.Auth.Deploy.Resources.Production;
using Galtelix.Auth.Deploy.Resources.Staging;
using Container = Pulumi.Kubernetes.Types.Inputs.Core.V1.ContainerArgs;

internal class Program
{
    /// <summary>
    /// The exit code that RunAsync returns becomes the process exit code.
    /// </summary>
    public static async Task<int> Main(string[] args) => await Pulumi.Deployment.RunAsync(() =>
    {
        var config = new Pulumi.Config();

        // The stack name is logged so the run output shows which branch was taken.
        Log.Info("StackName: " + Pulumi.Deployment.Instance.StackName);

        // Stack names must match exactly. Any other name throws, so the run fails before any
        // resources are created.
        return Pulumi.Deployment.Instance.StackName switch
        {
            "develop" => DeployDevelopmentResources.Initialize(config),
            "stagingv2" => DeployStagingResourcesV2.Initialize(config),
            "productionv2" => DeployProductionResourcesV2.Initialize(config),
            _ => throw new ArgumentException("Invalid environment"),
        };
    });
}
