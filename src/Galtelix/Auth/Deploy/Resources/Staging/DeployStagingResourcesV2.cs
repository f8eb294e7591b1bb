/*
 * Builds the auth API's Kubernetes resources for the staging stack, or for another stack that
 * supplies its own resource name and postfix. It reads stack and gcp settings and takes a
 * kubeconfig from a shared infrastructure stack's outputs to build a Kubernetes provider. That
 * provider and a DeployArguments record go to KubernetesManager, which creates a service, a
 * deployment and a disruption budget in the configured namespace. The deployment and service ids
 * are returned as stack outputs.
 */
using System;
using System.Collections.Generic;
using Pulumi;
using Pulumi.Kubernetes;
using Pulumi.Kubernetes.Apps.V1;
using Pulumi.Kubernetes.Core.V1;
using Service = Pulumi.Kubernetes.Core.V1.Service;

namespace Galtelix.Auth.Deploy.Resources.Staging;

public static class DeployStagingResourcesV2
{
    /// <summary>
    /// Staging uses a fixed resource name and the "-v2" postfix, which is passed on to the
    /// deployment step.
    /// </summary>
    public static Dictionary<string, object?> Initialize(Pulumi.Config config) => Initialize(config, "staging-auth-api", "-v2");

    /// <summary>
    /// Also deploys the develop stack, which reads the same settings but names its resources
    /// differently and takes the secret layout of an empty postFix.
    /// </summary>
    internal static Dictionary<string, object?> Initialize(Pulumi.Config config, string resourceName, string postFix)
    {
        var gcloudConfig = new Pulumi.Config("gcp");
        var projectName = gcloudConfig.Require("project");
        // Get returns null for a missing key. These values are later forced non-null with !, so a
        // missing key does not fail here and reaches the resources as null.
        var imageVersion = config.Get("imageVersion");
        var artifactRegistry = config.Get("AuthArtifactRegistry");
        var imageName = config.Get("AuthImageName");
        var sharedInfrastructureStack = config.Get("SharedPulumiInfrastructure");
        var gkeNameSpace = config.Get("gkeNameSpace");
        var environment = config.Get("environment");
        var otelCollectorEndpoint = config.Get("OtelCollectorEndpoint");
        var accessStoreNamespace = config.Get("AccessStoreNamespace");
        var authAdminSecret = config.Get("AuthAdminSecret");
        var authSigningCert = config.Get("AuthSigningCert");
        // Require, unlike Get, stops the run when the key is missing.
        var authApiServiceAccount = config.Require("authApiServiceAccount");
        var authAccessDatastoreProject = config.Require("AuthAccessDatastoreProject");

        // This is the only Get value that is checked, because the stack reference cannot be built
        // without a stack name.
        if (sharedInfrastructureStack is null)
        {
            throw new InvalidOperationException("Cannot find shared infrastructure stack");
        }

        // The output comes back as an object, so it is turned into a string to fit the provider's
        // KubeConfig.
        Output<string> kubeConfigV2 = new StackReference(sharedInfrastructureStack).RequireOutput("kubeConfigV2").Apply(v => v.ToString()!);
        // This provider is passed to every KubernetesManager call below, so all three resources
        // target the cluster this kubeconfig describes.
        var provider = new Provider("k8s", new()
        {
            KubeConfig = kubeConfigV2,
        });

        var deployArguments = new DeployArguments
        {
            AccessStore = accessStoreNamespace!,
            AdminSecret = authAdminSecret!,
            ArtifactRegistry = artifactRegistry!,
            ImageName = imageName!,
            ImageVersion = imageVersion!,
            OtelCollectorEndpoint = otelCollectorEndpoint!,
            ProjectName = projectName,
            ResourceName = resourceName,
            ServiceAccount = authApiServiceAccount,
            SigningCert = authSigningCert!,
            Environment = environment!,
            NodeSelector = new InputMap<string> { { "iam.gke.io/gke-metadata-server-enabled", "true" } },
        };
        var service = KubernetesManager.CreateKubernetesService(resourceName, gkeNameSpace!, provider);
        var deployment = KubernetesManager.DeployToKubernetesCluster(gkeNameSpace!, provider, deployArguments, authAccessDatastoreProject, postFix);
        // The budget's name is the resource name with "-pdb" added, so staging gets
        // staging-auth-api-pdb, and the budget points at resourceName.
        KubernetesManager.ConfigureDisruptionBudget(resourceName + "-pdb", resourceName, provider, gkeNameSpace!);

        // Only resource ids are returned, and they become the stack's outputs.
        return new Dictionary<string, object?>
        {
            ["deployment"] = deployment.Id,
            ["service"] = service.Id,
        };
    }
}
