/*
 * Declares the production Kubernetes objects for the auth service through Pulumi: a Service, a
 * PodDisruptionBudget and a Deployment, each bound to the given provider.
 * DeployToKubernetesCluster builds the pod template and hands its environment, volume mounts and
 * volumes to three private helpers, which all branch on whether postFix is blank, so the names
 * they produce must stay in step. The Service and the budget find pods only through the app label,
 * so callers must pass the same value used as args.ResourceName.
 */
using Pulumi;
using Pulumi.Kubernetes;
using Pulumi.Kubernetes.Apps.V1;
using Pulumi.Kubernetes.Core.V1;
using Pulumi.Kubernetes.Policy.V1;
using Pulumi.Kubernetes.Types.Inputs.Apps.V1;
using Pulumi.Kubernetes.Types.Inputs.Core.V1;
using Pulumi.Kubernetes.Types.Inputs.Meta.V1;
using Pulumi.Kubernetes.Types.Inputs.Policy.V1;
using Service = Pulumi.Kubernetes.Core.V1.Service;
using Deployment = Pulumi.Kubernetes.Apps.V1.Deployment;

namespace Galtelix.Auth.Deploy.Resources.Production;

public static class KubernetesManager
{
  /// <summary>
  /// Read once per process from the Pulumi stack name and used as both the budget's MinAvailable
  /// and the deployment's Replicas, so changing it changes both; both branches currently give 6.
  /// </summary>
  private static readonly int MIN_NUMBER_OF_PODS = Pulumi.Deployment.Instance.StackName == "productionv2" ? 6 : 6;

  /// <summary>
  /// Routes traffic to pods whose app label equals resourceName; the object is named resourceName
  /// plus "-svc".
  /// </summary>
  public static Service CreateKubernetesService(string resourceName, string gkeNameSpace, Provider kubernetesProvider)
  {
    // The Pulumi logical name is fixed, and Pulumi needs logical names to be unique per resource
    // type within a stack, so this can be called only once per stack.
    return new Service("galtelix-auth-svc-deployment", new ServiceArgs
        {
          Metadata = new ObjectMetaArgs
          {
            Name = resourceName + "-svc",
            Namespace = gkeNameSpace
          },
          Spec = new ServiceSpecArgs
          {
            Selector =
            {
              { "app", resourceName }
            },
            Ports =
            {
              new ServicePortArgs
              {
                // Clients reach port 8081 on the Service, which forwards to 6001, the port the
                // container listens on through ASPNETCORE_URLS.
                Port = 8081,
                TargetPort = 6001
              }
            }
          }
        },
        new CustomResourceOptions { Provider = kubernetesProvider });
  }

  /// <summary>
  /// Creates the budget purely for its side effect and returns nothing, so other resources cannot
  /// take a dependency on it; name serves as both the Pulumi logical name and the Kubernetes object
  /// name.
  /// </summary>
  public static void ConfigureDisruptionBudget(string name, string appName, Provider provider
      , string gkeNamespace)
  {
    // With MinAvailable equal to the replica count, Kubernetes allows no voluntary eviction while
    // exactly six matching pods are ready.
    new PodDisruptionBudget(name, new PodDisruptionBudgetArgs
    {
      Metadata = new ObjectMetaArgs
      {
        Name = name,
        Namespace = gkeNamespace
      },
      Spec = new PodDisruptionBudgetSpecArgs
      {
        MinAvailable = MIN_NUMBER_OF_PODS,
        Selector = new LabelSelectorArgs
        {
          MatchLabels =
          {
            { "app", appName }
          }
        }
      }
    }, new CustomResourceOptions { Provider = provider });
  }

  /// <summary>
  /// postFix picks which set of secrets the pods use: blank means the base secret names, anything
  /// else appends it to several secret names and adds an admin secret volume.
  /// </summary>
  public static Deployment DeployToKubernetesCluster(string gkeNameSpace, Provider kubernetesProvider
      , DeployArguments args, string authAccessDatastoreProject, string postFix = "")
  {
    // The fixed logical name means one deployment per stack, just as for the Service.
    return new Deployment("galtelix-auth-deployment", new DeploymentArgs
    {
      Metadata = new ObjectMetaArgs
      {
        Name = args.ResourceName,
        Namespace = gkeNameSpace
      },
      Spec = new DeploymentSpecArgs
      {
        Selector = new LabelSelectorArgs
        {
          MatchLabels =
          {
            { "app", args.ResourceName }
          }
        },
        Replicas = MIN_NUMBER_OF_PODS,
        Template = new PodTemplateSpecArgs
        {
          Metadata = new ObjectMetaArgs
          {
            Labels =
            {
              { "app", args.ResourceName }
            }
          },
          Spec = new PodSpecArgs
          {
            ServiceAccountName = args.ServiceAccount,
            ServiceAccount = args.ServiceAccount,
            NodeSelector = args.NodeSelector,
            TopologySpreadConstraints =
            {
              new TopologySpreadConstraintArgs
              {
                // Zone counts may differ by at most one pod, but ScheduleAnyway makes this a
                // preference, so pods still get scheduled when zones cannot be balanced.
                MaxSkew = 1,
                TopologyKey = "topology.gke.io/zone",
                WhenUnsatisfiable = "ScheduleAnyway",
                LabelSelector = new LabelSelectorArgs
                {
                  MatchLabels =
                  {
                    { "app", args.ResourceName }
                  }
                }
              }
            },
            Containers =
            {
              new ContainerArgs
              {
                // The image reference is registry/name:tag, and pull policy Always fetches the tag
                // again on every pod start, so a re-pushed tag is picked up.
                Name = args.ResourceName,
                Image = $"{args.ArtifactRegistry}/{args.ImageName}:{args.ImageVersion}",
                ImagePullPolicy = "Always",
                Ports =
                {
                  new ContainerPortArgs
                  {
                    // Must match the port in ASPNETCORE_URLS, the Service target port and every
                    // probe port.
                    ContainerPortValue = 6001
                  }
                },
                Resources = new ResourceRequirementsArgs
                {
                  Requests =
                  {
                    { "cpu", "150m" },
                    { "memory", "256Mi" }
                  },
                  Limits =
                  {
                    { "cpu", "150m" },
                    { "memory", "512Mi" }
                  },
                },
                StartupProbe = new ProbeArgs
                {
                  FailureThreshold = 60,
                  HttpGet = new HTTPGetActionArgs
                  {
                    Path = "/warmup",
                    Port = 6001
                  },
                  InitialDelaySeconds = 50,
                  PeriodSeconds = 1,
                  SuccessThreshold = 1,
                  TimeoutSeconds = 10
                },
                LivenessProbe = new ProbeArgs
                {
                  HttpGet = new HTTPGetActionArgs
                  {
                    Path = "/",
                    Port = 6001
                  },
                  InitialDelaySeconds = 60,
                  PeriodSeconds = 30,
                  SuccessThreshold = 1,
                  TimeoutSeconds = 5,
                  FailureThreshold = 5
                },
                ReadinessProbe = new ProbeArgs
                {
                  HttpGet = new HTTPGetActionArgs
                  {
                    Path = "/",
                    Port = 6001
                  },
                  InitialDelaySeconds = 15,
                  PeriodSeconds = 30,
                  SuccessThreshold = 1,
                  TimeoutSeconds = 5,
                  FailureThreshold = 10
                },
                Env = CreateEnvVars(args, postFix, authAccessDatastoreProject),
                VolumeMounts = CreateVolumeMounts(args, postFix)
              }
            },
            Volumes = CreateVolumes(args, postFix)
          }
        }
      }
    }, new CustomResourceOptions { Provider = kubernetesProvider });
  }

  /// <summary>
  /// Builds the container environment: seven variables for every pod, then either four or three
  /// more depending on postFix; null optional arguments become empty strings rather than being
  /// omitted.
  /// </summary>
  private static InputList<EnvVarArgs> CreateEnvVars(DeployArguments args, string postFix
      , string authAccessDatastoreProject)
  {
    var envVars = new InputList<EnvVarArgs>
    {
      new EnvVarArgs
      {
        // Binds the app to every interface on 6001 so probes and the Service can reach it.
        Name = "ASPNETCORE_URLS",
        Value = "http://0.0.0.0:6001"
      },
      new EnvVarArgs
      {
        Name = "ASPNETCORE_ENVIRONMENT",
        Value = "Production"
      },
      new EnvVarArgs
      {
        Name = "Auth_StoreNamespace",
        Value = args.AccessStore ?? ""
      },
      new EnvVarArgs
      {
        Name = "Auth_GoogleProjectId",
        Value = authAccessDatastoreProject
      },
      new EnvVarArgs
      {
        Name = "Auth_OtelCollectorEndpoint",
        Value = args.OtelCollectorEndpoint ?? ""
      },
      new EnvVarArgs
      {
        Name = "OTELCOLLECTOR_ENVIRONMENT",
        Value = args.Environment ?? ""
      },
      new EnvVarArgs
      {
        Name = "SRV_WORKER_SECRET",
        ValueFrom = new EnvVarSourceArgs
        {
          SecretKeyRef = new SecretKeySelectorArgs
          {
            Key = "client-secret",
            Name = $"{args.Environment}-migration-client-secret{postFix}"
          }
        }
      }
    };

    // Whitespace-only postFix counts as blank here, yet it is still appended verbatim in the names
    // built above and below.
    if (string.IsNullOrWhiteSpace(postFix))
    {
      envVars.Add(new Input<EnvVarArgs>[]
      {
          new EnvVarArgs
          {
            // The blank branch reads fixed secret names and points GOOGLE_APPLICATION_CREDENTIALS
            // at the file that secret-volume mounts at /etc/secret.
            Name = "ADMIN_SECRET",
            ValueFrom = new EnvVarSourceArgs
            {
              SecretKeyRef = new SecretKeySelectorArgs
              {
                Name = "auth-admin-secret",
                Key = "password"
              }
            }
          },
          new EnvVarArgs
          {
            Name = "Auth_GoogleAuthJsonKeyAsBase64",
            ValueFrom = new EnvVarSourceArgs
            {
              SecretKeyRef = new SecretKeySelectorArgs
              {
                Name = "auth-datastore-json-key",
                Key = "key"
              }
            }
          },
          new EnvVarArgs
          {
            Name = "Auth_X509SigningCredentialAsBase64",
            ValueFrom = new EnvVarSourceArgs
            {
              SecretKeyRef = new SecretKeySelectorArgs
              {
                Name = "auth-x509-signing-credential",
                Key = "key"
              }
            }
          },
          new EnvVarArgs
          {
            Name = "GOOGLE_APPLICATION_CREDENTIALS",
            Value = "/etc/secret/service_account.json"
          }
      });
    }
    else
    {
      envVars.Add(new Input<EnvVarArgs>[]
              {
          new EnvVarArgs
          {
            // The non-blank branch reads the admin password under key "auth-admin-secret" from an
            // environment-prefixed secret and the Google key from the "production-gke-srv-account"
            // secret, and sets no GOOGLE_APPLICATION_CREDENTIALS.
            Name = "ADMIN_SECRET",
            ValueFrom = new EnvVarSourceArgs
            {
              SecretKeyRef = new SecretKeySelectorArgs
              {
                Key = "auth-admin-secret",
                Name = $"{args.Environment}-galtelix-admin-secret{postFix}"
              }
            }
          },
          new EnvVarArgs
          {
            Name = "Auth_GoogleAuthJsonKeyAsBase64",
            ValueFrom = new EnvVarSourceArgs
            {
              SecretKeyRef = new SecretKeySelectorArgs
              {
                Name = "production-gke-srv-account",
                Key = "service_account.json"
              }
            }
          },
          new EnvVarArgs
          {
            Name = "Auth_X509SigningCredentialAsBase64",
            ValueFrom = new EnvVarSourceArgs
            {
              SecretKeyRef = new SecretKeySelectorArgs
              {
                Name = $"production-auth-x509-signing-credential{postFix}",
                Key = "key"
              }
            }
          },
              });
    }

    return envVars;
  }

  /// <summary>
  /// Every mount name here must match a volume from CreateVolumes, which uses the same blank test,
  /// or Kubernetes rejects the pod.
  /// </summary>
  private static InputList<VolumeMountArgs> CreateVolumeMounts(DeployArguments args, string postFix)
  {
    var volumeMounts = new InputList<VolumeMountArgs>
    {
      new VolumeMountArgs
      {
        Name = "migration-client-secret-volume",
        MountPath = "/etc/migration-client-secret"
      }
    };

    // The admin secret mount exists only for a non-blank postFix, matching the admin-secret-volume
    // added only in that case.
    if (!string.IsNullOrWhiteSpace(postFix))
    {
      volumeMounts.Add(new VolumeMountArgs
      {
        Name = "admin-secret-volume",
        MountPath = "/etc/admin-secret",
      });
    }

    // Only this mount is read-only; the two secret mounts above take the default.
    volumeMounts.Add(new VolumeMountArgs
    {
      Name = "secret-volume",
      MountPath = "/etc/secret",
      ReadOnly = true
    });

    return volumeMounts;
  }

  /// <summary>
  /// Gives secret-volume a different source per branch, so the same /etc/secret path holds a
  /// different secret depending on postFix.
  /// </summary>
  private static InputList<VolumeArgs> CreateVolumes(DeployArguments args, string postFix)
  {
    var volumes = new InputList<VolumeArgs>();

    if (!string.IsNullOrWhiteSpace(postFix))
    {
      volumes.Add(new Input<VolumeArgs>[]
      {
          new VolumeArgs
          {
            Name = "secret-volume",
            Secret = new SecretVolumeSourceArgs
            {
              SecretName = "production-gke-srv-account",
              DefaultMode = 420
            }
          },
          new VolumeArgs
          {
            Name = "admin-secret-volume",
            Secret = new SecretVolumeSourceArgs
            {
              SecretName = $"{args.Environment}-galtelix-admin-secret{postFix}"
            }
          }
      });
    }
    else
    {
      volumes.Add(new VolumeArgs
      {
        Name = "secret-volume",
        Secret = new SecretVolumeSourceArgs
        {
          SecretName = "production-gcloud-gke-sa-key",
          DefaultMode = 420
        }
      });
    }


    // Added in both branches and named with the same pattern as SRV_WORKER_SECRET, so the mounted
    // files and that variable come from one secret.
    volumes.Add(new VolumeArgs
    {
      Name = "migration-client-secret-volume",
      Secret = new SecretVolumeSourceArgs
      {
        SecretName = $"{args.Environment}-migration-client-secret{postFix}"
      }
    });

    return volumes;
  }
}
