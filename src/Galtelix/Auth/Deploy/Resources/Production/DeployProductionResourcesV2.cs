/*
 * Defines the production auth API stack in Pulumi. It reads settings from stack config and builds
 * a Kubernetes provider from a kubeconfig published by another stack. It then creates a service, a
 * deployment and a disruption budget through that provider in one namespace. The settings travel
 * to KubernetesManager in DeployArguments, and the deployment and service IDs become stack
 * outputs.
 */
using System.Collections.Generic;
using Pulumi;
using Pulumi.Kubernetes;
using Pulumi.Kubernetes.Apps.V1;
using Pulumi.Kubernetes.Core.V1;
using Pulumi.Kubernetes.Types.Inputs.Meta.V1;

namespace Galtelix.Auth.Deploy.Resources.Production;

public static class DeployProductionResourcesV2
{
    public static Dictionary<string, object> Initialize(Config config)
    {
        var resourceName = "production-auth-api";
        // The project is read from the "gcp" config namespace, not the stack's own, and Require
        // stops the run if it is absent.
        var projectName = new Config("gcp").Require("project");
        // Get returns null for an unset key and the ! only silences the warning, so missing values
        // pass on as null; only the two Require keys below halt the run.
        var imageVersion = config.Get("imageVersion")!;
        var artifactRegistry = config.Get("AuthArtifactRegistry")!;
        var imageName = config.Get("AuthImageName")!;
        var sharedPulumiInfrastructure = config.Get("SharedPulumiInfrastructure")!;
        var nameSpace = config.Get("gkeNameSpaceV2")!;
        var environment = config.Get("environment")!;
        var otelCollectorEndpoint = config.Get("OtelCollectorEndpointV2")!;
        var accessStore = config.Get("AccessStoreNamespace")!;
        var adminSecret = config.Get("AuthAdminSecret")!;
        var signingCert = config.Get("AuthSigningCert")!;
        
        var serviceAccount = config.Require("authServiceV2");
        var authAccessDatastoreProject = config.Require("AuthAccessDatastoreProject");

        // RequireOutput fails if the shared stack has no kubeConfigV2; the value is converted to a
        // string to feed the provider's KubeConfig.
        var kubeconfig = new StackReference(sharedPulumiInfrastructure).RequireOutput("kubeConfigV2")
            .Apply(v => v.ToString());

        // Each resource below gets this provider, so it targets that cluster instead of any
        // default context.
        var provider = new Provider("k8s", new ProviderArgs()
        {
            KubeConfig = kubeconfig
        });
        
        var args = new DeployArguments
        {
            AccessStore = accessStore,
            AdminSecret = adminSecret,
            ArtifactRegistry = artifactRegistry,
            ImageName = imageName,
            ImageVersion = imageVersion,
            OtelCollectorEndpoint = otelCollectorEndpoint,
            ProjectName = projectName,
            ResourceName = resourceName,
            ServiceAccount = serviceAccount,
            SigningCert = signingCert,
            Environment = environment,
            NodeSelector = new InputMap<string>()
            {
                {"iam.gke.io/gke-metadata-server-enabled",
                    "true"}
            }
        };

        var service = KubernetesManager.CreateKubernetesService(resourceName, nameSpace, provider);
        // Only the deployment call gets the "-v2" postFix; the service and budget calls use
        // resourceName as is.
        var aspDotNetDeployment = KubernetesManager.DeployToKubernetesCluster(nameSpace, provider, args, authAccessDatastoreProject, postFix: "-v2");
        // The budget is named production-auth-api-pdb, and resourceName is also passed on its own.
        KubernetesManager.ConfigureDisruptionBudget(resourceName + "-pdb", resourceName, provider, nameSpace);

        return new Dictionary<string, object>
        {
            { "deployment", aspDotNetDeployment.Id },
            { "service", service.Id },
        };
    }
}
