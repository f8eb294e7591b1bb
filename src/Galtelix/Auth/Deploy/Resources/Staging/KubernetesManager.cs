/*
 * Builds the Pulumi Kubernetes resources for the auth service in one GKE namespace: a Service, a
 * PodDisruptionBudget and a Deployment, each created through the given provider. They are linked
 * by the "app" label. The Service selector and the Deployment's pod labels both use the resource
 * name, while the budget matches whatever appName the caller passes. The Deployment gets its
 * environment variables, volume mounts and volumes from private helpers that all apply the same
 * postFix to secret names, so the names in env entries and volumes line up.
 */
using System;
using Pulumi;
using Pulumi.Kubernetes.Core.V1;
using Pulumi.Kubernetes.Types.Inputs.Apps.V1;
using Pulumi.Kubernetes.Types.Inputs.Core.V1;
using Pulumi.Kubernetes.Types.Inputs.Meta.V1;
using Pulumi.Kubernetes.Types.Inputs.Policy.V1;
using Container = Pulumi.Kubernetes.Types.Inputs.Core.V1.ContainerArgs;
using K8s = Pulumi.Kubernetes;

namespace Galtelix.Auth.Deploy.Resources.Staging
{
	public static class KubernetesManager
	{
		/// <summary>
		/// This value is both the Deployment's replica count and the budget's MinAvailable.
		/// Changing one without the other changes how many pods may be voluntarily evicted: with
		/// both at 2, none can be while only two run.
		/// </summary>
		public const int MIN_NUMBER_OF_PODS = 2;

		/// <summary>
		/// The Pulumi logical name is fixed, so this can be called only once per stack without a
		/// name clash. The Kubernetes name is resourceName plus "-svc", so "auth" gives "auth-svc".
		/// </summary>
		public static Service CreateKubernetesService(string resourceName, string gkeNameSpace, K8s.Provider kubernetesProvider)
		{
			return new Service("galtelix-auth-svc-deployment",
				new ServiceArgs
				{
					Metadata = new ObjectMetaArgs { Name = $"{resourceName}-svc", Namespace = gkeNameSpace },
					Spec = new ServiceSpecArgs
					{
						Selector = { { "app", resourceName } },
						Ports = new[]
						{
							new ServicePortArgs
							{
								// Clients reach the Service on 8081, and traffic is forwarded to
								// 6001. That is the port the container declares and that
								// ASPNETCORE_URLS binds.
								Port = 8081,
								TargetPort = 6001,
							},
						},
					},
				},
				new CustomResourceOptions { Provider = kubernetesProvider });
		}
		/// <summary>
		/// The budget is registered by constructing it, so nothing is returned. name is used as
		/// both the Pulumi and the Kubernetes name. appName must equal the Deployment's
		/// ResourceName for the budget to cover those pods.
		/// </summary>
		public static void ConfigureDisruptionBudget(string name, string appName, K8s.Provider provider, string gkeNamespace)
		{
			new Pulumi.Kubernetes.Policy.V1.PodDisruptionBudget(name,
				new PodDisruptionBudgetArgs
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
							MatchLabels = { { "app", appName } },
						}
					}
				},
				new CustomResourceOptions { Provider = provider });
		}


		/// <summary>
		/// The logical name is fixed, so there can be one call per stack. postFix, empty by
		/// default, is appended to the secret names and chooses the credential branch in
		/// CreateEnvVars. With Environment "staging" and postFix "-b", the admin secret is
		/// "staging-galtelix-admin-secret-b".
		/// </summary>
		public static K8s.Apps.V1.Deployment DeployToKubernetesCluster(string gkeNameSpace, K8s.Provider kubernetesProvider,
			DeployArguments args, string authAccessDatastoreProject, string postFix = "")
		{
			return new K8s.Apps.V1.Deployment("galtelix-auth-deployment",
				new DeploymentArgs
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
							MatchLabels = { { "app", args.ResourceName } }
						},
						Replicas = MIN_NUMBER_OF_PODS,
						Template = new PodTemplateSpecArgs
						{
							Metadata = new ObjectMetaArgs
							{
								Labels = { { "app", args.ResourceName } }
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
										// Pods are spread across GKE zones so that zone counts
										// differ by at most one. ScheduleAnyway makes this a
										// preference, so pods still schedule when the spread can't
										// be met.
										MaxSkew = 1,
										TopologyKey = "topology.gke.io/zone",
										WhenUnsatisfiable = "ScheduleAnyway",
										LabelSelector = new LabelSelectorArgs
										{
											MatchLabels = { { "app", args.ResourceName } },
										}
									}
								},
								Containers =
								{
									new Container
									{
										// The image reference is "registry/name:version", and it
										// is pulled again on every pod start. Requests equal
										// limits, which puts the pod in the Guaranteed QoS class.
										// The startup probe waits 50 s, then polls /warmup once a
										// second for up to 60 failures, giving about 110 s before
										// a restart. Liveness and readiness checks run only after
										// it succeeds.
										Name = args.ResourceName,
										Image = $"{args.ArtifactRegistry}/{args.ImageName}:{args.ImageVersion}",
										ImagePullPolicy = "Always",
										Ports =
										{
											new ContainerPortArgs
											{
												// This must stay equal to the port in
												// ASPNETCORE_URLS, to the Service TargetPort and to
												// the probe ports.
												ContainerPortValue = 6001,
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
												{ "memory", "256Mi" }
											}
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
											FailureThreshold = 5,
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
											FailureThreshold = 10,
										},
										Env = CreateEnvVars(args, postFix, authAccessDatastoreProject),
										VolumeMounts = CreateVolumeMounts(args, postFix)
									},
								},
								Volumes = CreateVolumes(args, postFix)
							}
						},
					},
				}, new CustomResourceOptions { Provider = kubernetesProvider });
		}

		/// <summary>
		/// A null AccessStore, OtelCollectorEndpoint or Environment becomes "" in plain values. A
		/// null Environment in a secret name gives a name that starts with "-".
		/// </summary>
		private static InputList<EnvVarArgs> CreateEnvVars(DeployArguments args, string postFix, string authAccessDatastoreProject)
		{
			var values = new InputList<EnvVarArgs>();
			// Kestrel listens on all interfaces on 6001 so that Service traffic and probes from
			// outside the pod reach it.
			values.Add(new EnvVarArgs { Name = "ASPNETCORE_URLS", Value = "http://0.0.0.0:6001" });
			values.Add(new EnvVarArgs { Name = "ASPNETCORE_ENVIRONMENT", Value = "Production" });
			values.Add(new EnvVarArgs { Name = "Auth_StoreNamespace", Value = args.AccessStore ?? "" });
			// The project comes from the caller's parameter, not from args.
			values.Add(new EnvVarArgs { Name = "Auth_GoogleProjectId", Value = authAccessDatastoreProject });
			values.Add(new EnvVarArgs { Name = "Auth_OtelCollectorEndpoint", Value = args.OtelCollectorEndpoint ?? "" });
			values.Add(new EnvVarArgs { Name = "OTELCOLLECTOR_ENVIRONMENT", Value = args.Environment ?? "" });
			// This is the same secret mounted at /etc/admin-secret. If it is missing in the
			// namespace, the container can't start.
			values.Add(new EnvVarArgs
			{
				Name = "ADMIN_SECRET",
				ValueFrom = new EnvVarSourceArgs
				{
					SecretKeyRef = new SecretKeySelectorArgs
					{
						Key = "auth-admin-secret",
						Name = $"{args.Environment}-galtelix-admin-secret{postFix}"
					}
				}
			});
			// This is the same secret that backs migration-client-secret-volume.
			values.Add(new EnvVarArgs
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
			});
			// The prefix is the literal "staging-" rather than Environment.
			values.Add(new EnvVarArgs
			{
				Name = "Auth_X509SigningCredentialAsBase64",
				ValueFrom = new EnvVarSourceArgs
				{
					SecretKeyRef = new SecretKeySelectorArgs
					{
						Name = $"staging-auth-x509-signing-credential{postFix}",
						Key = "key"
					}
				}
			});
			// An empty or whitespace postFix reads the datastore key secret and points
			// GOOGLE_APPLICATION_CREDENTIALS at a mounted file. Otherwise the key comes from the
			// suffixed service account secret's service_account.json, and that variable is not
			// set. A whitespace-only postFix still suffixes the names elsewhere.
			if (string.IsNullOrWhiteSpace(postFix))
			{
				values.Add(new EnvVarArgs
				{
					Name = "Auth_GoogleAuthJsonKeyAsBase64",
					ValueFrom = new EnvVarSourceArgs
					{
						SecretKeyRef = new SecretKeySelectorArgs
						{
							Name = "staging-auth-datastore-json-key",
							Key = "key"
						}
					}
				});
				// This file comes from secret-volume, which is mounted at /etc/secret from
				// staging-gcloud-gke-sa-key plus postFix.
				values.Add(new EnvVarArgs { Name = "GOOGLE_APPLICATION_CREDENTIALS", Value = "/etc/secret/service_account.json" });
			}
			else
			{
				values.Add(new EnvVarArgs
				{
					Name = "Auth_GoogleAuthJsonKeyAsBase64",
					ValueFrom = new EnvVarSourceArgs
					{
						SecretKeyRef = new SecretKeySelectorArgs
						{
							Name = $"staging-gcloud-gke-sa-key{postFix}",
							Key = "service_account.json"
						}
					}
				});
			}

			return values;
		}

		/// <summary>
		/// Each mount name must match a volume name in CreateVolumes, or the pod spec is rejected.
		/// </summary>
		private static InputList<VolumeMountArgs> CreateVolumeMounts(DeployArguments args, string postFix)
		{
			var volumeMounts = new InputList<VolumeMountArgs>();
			volumeMounts.Add(new VolumeMountArgs
			{
				Name = "migration-client-secret-volume",
				MountPath = "/etc/migration-client-secret"
			});
			volumeMounts.Add(new VolumeMountArgs
			{
				Name = "admin-secret-volume",
				MountPath = "/etc/admin-secret"
			});
			// This is the mount that the GOOGLE_APPLICATION_CREDENTIALS path points into.
			volumeMounts.Add(new VolumeMountArgs
			{
				Name = "secret-volume",
				MountPath = "/etc/secret",
				ReadOnly = true
			});

			return volumeMounts;
		}

		/// <summary>
		/// These secret names use the same pattern as the env entries, so each mount and env var
		/// reads the same secret.
		/// </summary>
		private static InputList<VolumeArgs> CreateVolumes(DeployArguments args, string postFix)
		{
			var volumes = new InputList<VolumeArgs>();
			volumes.Add(new VolumeArgs
			{
				Name = "migration-client-secret-volume",
				Secret = new SecretVolumeSourceArgs
				{
					SecretName = $"{args.Environment}-migration-client-secret{postFix}"
				}
			});
			volumes.Add(new VolumeArgs
			{
				Name = "admin-secret-volume",
				Secret = new SecretVolumeSourceArgs
				{
					SecretName = $"{args.Environment}-galtelix-admin-secret{postFix}"
				}
			});
			// 420 decimal is octal 0644: the owner can read and write, and others can only read.
			volumes.Add(new VolumeArgs
			{
				Name = "secret-volume",
				Secret = new SecretVolumeSourceArgs
				{
					SecretName = $"staging-gcloud-gke-sa-key{postFix}",
					DefaultMode = 420
				}
			});

			return volumes;
		}
	}
}
