// Stand-in for the Pulumi.Kubernetes package and the cluster behind it: each resource is registered
// with the stand-in engine, and a Kubernetes resource's id is <namespace>/<name> from its metadata.
using Pulumi.Kubernetes.Types.Inputs.Apps.V1;
using Pulumi.Kubernetes.Types.Inputs.Core.V1;
using Pulumi.Kubernetes.Types.Inputs.Meta.V1;
using Pulumi.Kubernetes.Types.Inputs.Policy.V1;

namespace Pulumi.Kubernetes
{
    /// <summary>
    /// This stub models only KubeConfig and the provider takes no resource options, unlike
    /// Pulumi.Kubernetes, whose Provider accepts options and whose ProviderArgs has further
    /// settings.
    /// </summary>
    public sealed class Provider(string name, ProviderArgs args)
        : CustomResource("pulumi:providers:kubernetes", name, args, null, name);

    public sealed class ProviderArgs
    {
        public Input<string>? KubeConfig { get; set; }
    }

    internal static class KubernetesId
    {
        /// <summary>The id that the cluster gives a namespaced object; no namespace means "default".</summary>
        public static string Of(Input<ObjectMetaArgs>? metadata) =>
            $"{metadata?.Value.Namespace?.Value ?? "default"}/{metadata?.Value.Name?.Value}";
    }
}

namespace Pulumi.Kubernetes.Core.V1
{
    /// <summary>
    /// In this stub args is required and its Metadata is read at once, while Pulumi.Kubernetes
    /// resource constructors accept null args.
    /// </summary>
    public sealed class Service(string name, ServiceArgs args, CustomResourceOptions? options = null)
        : CustomResource("kubernetes:core/v1:Service", name, args, options, KubernetesId.Of(args.Metadata));
}

namespace Pulumi.Kubernetes.Apps.V1
{
    public sealed class Deployment(string name, DeploymentArgs args, CustomResourceOptions? options = null)
        : CustomResource("kubernetes:apps/v1:Deployment", name, args, options, KubernetesId.Of(args.Metadata));
}

namespace Pulumi.Kubernetes.Policy.V1
{
    public sealed class PodDisruptionBudget(string name, PodDisruptionBudgetArgs args, CustomResourceOptions? options = null)
        : CustomResource("kubernetes:policy/v1:PodDisruptionBudget", name, args, options, KubernetesId.Of(args.Metadata));
}

namespace Pulumi.Kubernetes.Types.Inputs.Meta.V1
{
    public sealed class ObjectMetaArgs
    {
        public Input<string>? Name { get; set; }
        public Input<string>? Namespace { get; set; }
        public InputMap<string> Labels { get; set; } = new();
    }

    public sealed class LabelSelectorArgs
    {
        public InputMap<string> MatchLabels { get; set; } = new();
    }
}

namespace Pulumi.Kubernetes.Types.Inputs.Apps.V1
{
    public sealed class DeploymentArgs
    {
        public Input<ObjectMetaArgs>? Metadata { get; set; }
        public Input<DeploymentSpecArgs>? Spec { get; set; }
    }

    public sealed class DeploymentSpecArgs
    {
        public Input<int>? Replicas { get; set; }
        public Input<LabelSelectorArgs>? Selector { get; set; }
        public Input<PodTemplateSpecArgs>? Template { get; set; }
    }
}

namespace Pulumi.Kubernetes.Types.Inputs.Policy.V1
{
    public sealed class PodDisruptionBudgetArgs
    {
        public Input<ObjectMetaArgs>? Metadata { get; set; }
        public Input<PodDisruptionBudgetSpecArgs>? Spec { get; set; }
    }

    public sealed class PodDisruptionBudgetSpecArgs
    {
        public Input<int>? MinAvailable { get; set; }
        public Input<LabelSelectorArgs>? Selector { get; set; }
    }
}

namespace Pulumi.Kubernetes.Types.Inputs.Core.V1
{
    public sealed class ServiceArgs
    {
        public Input<ObjectMetaArgs>? Metadata { get; set; }
        public Input<ServiceSpecArgs>? Spec { get; set; }
    }

    public sealed class ServiceSpecArgs
    {
        public InputMap<string> Selector { get; set; } = new();
        public InputList<ServicePortArgs> Ports { get; set; } = new();
    }

    public sealed class ServicePortArgs
    {
        public Input<int>? Port { get; set; }
        /// <summary>
        /// In this stub TargetPort takes only an int, unlike Pulumi.Kubernetes, where it is a union
        /// of int and string so that a named container port can be given.
        /// </summary>
        public Input<int>? TargetPort { get; set; }
    }

    public sealed class PodTemplateSpecArgs
    {
        public Input<ObjectMetaArgs>? Metadata { get; set; }
        public Input<PodSpecArgs>? Spec { get; set; }
    }

    public sealed class PodSpecArgs
    {
        public Input<string>? ServiceAccountName { get; set; }
        public Input<string>? ServiceAccount { get; set; }
        public InputMap<string> NodeSelector { get; set; } = new();
        public InputList<TopologySpreadConstraintArgs> TopologySpreadConstraints { get; set; } = new();
        public InputList<ContainerArgs> Containers { get; set; } = new();
        public InputList<VolumeArgs> Volumes { get; set; } = new();
    }

    public sealed class TopologySpreadConstraintArgs
    {
        public Input<int>? MaxSkew { get; set; }
        public Input<string>? TopologyKey { get; set; }
        public Input<string>? WhenUnsatisfiable { get; set; }
        public Input<LabelSelectorArgs>? LabelSelector { get; set; }
    }

    public sealed class ContainerArgs
    {
        public Input<string>? Name { get; set; }
        public Input<string>? Image { get; set; }
        public Input<string>? ImagePullPolicy { get; set; }
        public InputList<ContainerPortArgs> Ports { get; set; } = new();
        public Input<ResourceRequirementsArgs>? Resources { get; set; }
        public Input<ProbeArgs>? StartupProbe { get; set; }
        public Input<ProbeArgs>? LivenessProbe { get; set; }
        public Input<ProbeArgs>? ReadinessProbe { get; set; }
        public InputList<EnvVarArgs> Env { get; set; } = new();
        public InputList<VolumeMountArgs> VolumeMounts { get; set; } = new();
    }

    public sealed class ContainerPortArgs
    {
        [Input("containerPort")]
        public Input<int>? ContainerPortValue { get; set; }
    }

    public sealed class ResourceRequirementsArgs
    {
        public InputMap<string> Requests { get; set; } = new();
        public InputMap<string> Limits { get; set; } = new();
    }

    public sealed class ProbeArgs
    {
        public Input<HTTPGetActionArgs>? HttpGet { get; set; }
        public Input<int>? InitialDelaySeconds { get; set; }
        public Input<int>? PeriodSeconds { get; set; }
        public Input<int>? TimeoutSeconds { get; set; }
        public Input<int>? SuccessThreshold { get; set; }
        public Input<int>? FailureThreshold { get; set; }
    }

    public sealed class HTTPGetActionArgs
    {
        public Input<string>? Path { get; set; }
        /// <summary>
        /// As with TargetPort, this stub's Port takes only an int, while Pulumi.Kubernetes takes an
        /// int or a string.
        /// </summary>
        public Input<int>? Port { get; set; }
    }

    public sealed class EnvVarArgs
    {
        public Input<string>? Name { get; set; }
        public Input<string>? Value { get; set; }
        public Input<EnvVarSourceArgs>? ValueFrom { get; set; }
    }

    public sealed class EnvVarSourceArgs
    {
        public Input<SecretKeySelectorArgs>? SecretKeyRef { get; set; }
    }

    public sealed class SecretKeySelectorArgs
    {
        public Input<string>? Name { get; set; }
        public Input<string>? Key { get; set; }
    }

    public sealed class VolumeMountArgs
    {
        public Input<string>? Name { get; set; }
        public Input<string>? MountPath { get; set; }
        public Input<bool>? ReadOnly { get; set; }
    }

    public sealed class VolumeArgs
    {
        public Input<string>? Name { get; set; }
        public Input<SecretVolumeSourceArgs>? Secret { get; set; }
    }

    public sealed class SecretVolumeSourceArgs
    {
        public Input<string>? SecretName { get; set; }
        public Input<int>? DefaultMode { get; set; }
    }
}
