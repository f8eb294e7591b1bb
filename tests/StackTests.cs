/*
 * Runs the built deploy program as a child process for a given stack, passing the stack, project,
 * backend and settings in the environment variables the stub Deployment reads, and joins its
 * stdout and stderr. Settings and project come from stubs/stack.env, parsed once into Sample. The
 * backend defaults to the stubs folder, where StackReference finds other stacks' outputs. Block
 * cuts out the indented JSON printed under a registration header or under "Outputs:", and the
 * assertions walk it by the camel-case names the stub prints. One test instead calls
 * KubernetesManager in this process and captures Console.Out.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Galtelix.Auth.Deploy;
using Galtelix.Auth.Deploy.Resources.Production;
using Pulumi.Kubernetes;
using Xunit;

namespace Galtelix.Auth.Deploy.Tests;

/// <summary>Starts the built program as the Pulumi CLI does, with the sample settings in stubs/, and reads what it prints.</summary>
public class StackTests
{
    private static readonly string Stubs = FindStubs(AppContext.BaseDirectory);
    /// <summary>
    /// Each stack.env line of the form KEY='value' or KEY=value becomes an entry: A='x y' gives "x
    /// y" through group 2, and A=x gives "x" through group 3. (?m) makes ^ and $ match at every
    /// line.
    /// </summary>
    private static readonly Dictionary<string, string> Sample = Regex
        .Matches(File.ReadAllText(Path.Combine(Stubs, "stack.env")), @"(?m)^(\w+)=(?:'([^']*)'|(.*))$")
        .ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value);

    [Fact]
    public void Stagingv2DeclaresServiceDeploymentAndBudgetWithTheV2Layout()
    {
        var (code, output) = Run("stagingv2");

        Assert.Equal(0, code);
        // The header carries "(provider k8s)" only when the resource was given a provider named
        // k8s, so matching it also checks that option.
        var port = Block(output, "+ kubernetes:core/v1:Service galtelix-auth-svc-deployment (provider k8s)")["spec"]!["ports"]![0]!;
        Assert.Equal((8081, 6001), ((int)port["port"]!, (int)port["targetPort"]!));
        var deployment = Block(output, "+ kubernetes:apps/v1:Deployment galtelix-auth-deployment (provider k8s)");
        Assert.Equal(2, (int)deployment["spec"]!["replicas"]!);
        Assert.Equal("sample-galtelix-admin-secret-v2", (string)Env(deployment, "ADMIN_SECRET")["valueFrom"]!["secretKeyRef"]!["name"]!);
        AssertMountsOnlyDeclaredVolumes(deployment);
        AssertBudgetGuards(output, deployment);
        AssertOutputs(output, "auth/staging-auth-api");
    }

    [Fact]
    public void Productionv2DeclaresSixReplicasWithTheAdminSecretVolume()
    {
        var (code, output) = Run("productionv2");

        Assert.Equal(0, code);
        var deployment = Block(output, "+ kubernetes:apps/v1:Deployment galtelix-auth-deployment (provider k8s)");
        Assert.Equal(6, (int)deployment["spec"]!["replicas"]!);
        Assert.Contains("admin-secret-volume", VolumeNames(deployment));
        AssertMountsOnlyDeclaredVolumes(deployment);
        AssertBudgetGuards(output, deployment);
        AssertOutputs(output, "auth-v2/production-auth-api");
    }

    [Fact]
    public void DevelopTakesTheUnsuffixedStagingLayout()
    {
        var (code, output) = Run("develop");

        Assert.Equal(0, code);
        var deployment = Block(output, "+ kubernetes:apps/v1:Deployment galtelix-auth-deployment (provider k8s)");
        Assert.Equal("development-auth-api", (string)deployment["metadata"]!["name"]!);
        Assert.Equal("/etc/secret/service_account.json", (string)Env(deployment, "GOOGLE_APPLICATION_CREDENTIALS")["value"]!);
        Assert.Equal("staging-auth-datastore-json-key", (string)Env(deployment, "Auth_GoogleAuthJsonKeyAsBase64")["valueFrom"]!["secretKeyRef"]!["name"]!);
        AssertMountsOnlyDeclaredVolumes(deployment);
        AssertBudgetGuards(output, deployment);
        AssertOutputs(output, "auth/development-auth-api");
    }

    [Fact]
    public void AnyOtherStackFailsBeforeDeclaringAResource()
    {
        var (code, output) = Run("qa");

        Assert.NotEqual(0, code);
        Assert.Contains("Invalid environment", output);
        // Every registration prints a line starting "+ " after a newline, so its absence means the
        // program stopped before registering anything, the provider included.
        Assert.DoesNotContain("\n+ ", output);
    }

    [Theory]
    [InlineData("auth-deploy:authApiServiceAccount", "authApiServiceAccount")]
    [InlineData("auth-deploy:SharedPulumiInfrastructure", "Cannot find shared infrastructure stack")]
    public void StagingWithoutASettingFailsNamingIt(string key, string message)
    {
        // The key is removed from the parsed settings before they are serialized into
        // PULUMI_CONFIG, so the child sees the setting as missing.
        var (code, output) = Run("stagingv2", config => config.Remove(key));

        Assert.NotEqual(0, code);
        Assert.Contains(message, output);
        // This matches Kubernetes object headers but not "+ pulumi:..." lines, so a provider or
        // stack reference registered before the failure does not fail the test.
        Assert.DoesNotContain("+ kubernetes:", output);
    }

    [Fact]
    public void SharedStackWithoutKubeConfigV2Fails()
    {
        var backend = Directory.CreateTempSubdirectory().FullName;
        // An empty object makes the referenced stack exist, since StackReference reads
        // <backend>/<name>.json, but gives it no outputs, so the run must fail naming
        // kubeConfigV2.
        File.WriteAllText(Path.Combine(backend, "shared-infrastructure.json"), "{}");

        var (code, output) = Run("stagingv2", backend: backend);

        Assert.NotEqual(0, code);
        Assert.Contains("kubeConfigV2", output);
        Assert.DoesNotContain("+ kubernetes:", output);
    }

    [Fact]
    public async Task ProductionManagerWithoutPostFixTakesTheOtherLayout()
    {
        // The in-process stub Deployment reads PULUMI_STACK from this process. Run still gives
        // each child its own value, because ProcessStartInfo.Environment starts as a copy of these
        // variables and Run then overwrites the key.
        Environment.SetEnvironmentVariable("PULUMI_STACK", "productionv2");
        var console = Console.Out;
        var output = new StringWriter();
        // Registrations and outputs go to Console.Out, so redirecting it lets Block parse them.
        // The finally restores the console even when the run or an assertion throws.
        Console.SetOut(output);
        try
        {
            Assert.Equal(0, await Pulumi.Deployment.RunAsync(() =>
            {
                var arguments = new DeployArguments { ResourceName = "production-auth-api", Environment = "sample" };
                KubernetesManager.DeployToKubernetesCluster("auth", new Provider("k8s", new ProviderArgs()), arguments, "sample-datastore-project");
                return new Dictionary<string, object?>();
            }));
        }
        finally
        {
            Console.SetOut(console);
        }

        var deployment = Block(output.ToString(), "+ kubernetes:apps/v1:Deployment galtelix-auth-deployment (provider k8s)");
        Assert.Equal("/etc/secret/service_account.json", (string)Env(deployment, "GOOGLE_APPLICATION_CREDENTIALS")["value"]!);
        Assert.DoesNotContain("admin-secret-volume", VolumeNames(deployment));
        var secretVolume = deployment["spec"]!["template"]!["spec"]!["volumes"]!.AsArray().Single(v => (string)v!["name"]! == "secret-volume")!;
        Assert.Equal("production-gcloud-gke-sa-key", (string)secretVolume["secret"]!["secretName"]!);
        AssertMountsOnlyDeclaredVolumes(deployment);
    }

    private static (int Code, string Output) Run(string stack, Action<JsonObject>? config = null, string? backend = null)
    {
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Galtelix.Auth.Deploy.dll"))
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        var settings = JsonNode.Parse(Sample["PULUMI_CONFIG"])!.AsObject();
        config?.Invoke(settings);
        start.Environment["PULUMI_STACK"] = stack;
        start.Environment["PULUMI_PROJECT"] = Sample["PULUMI_PROJECT"];
        start.Environment["PULUMI_BACKEND_URL"] = "file://" + (backend ?? Stubs);
        start.Environment["PULUMI_CONFIG"] = settings.ToJsonString();
        using var process = Process.Start(start)!;
        // Stderr is drained in the background while stdout is read to the end, so neither pipe
        // fills and blocks the child. Stderr is appended after stdout so that "error: ..."
        // messages can be searched in one string.
        var errors = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output + errors.Result);
    }

    /// <summary>The JSON printed below a line of the run.</summary>
    private static JsonNode Block(string output, string header)
    {
        // Indented JSON opens with "{" on the line after its header.
        var start = output.IndexOf(header + "\n{", StringComparison.Ordinal);
        Assert.True(start >= 0, $"not printed: {header}");
        // Skips the header and its newline to land on the opening brace.
        start += header.Length + 1;
        // Ends at the first "\n}", which is the closing brace because inner braces are indented:
        // for "Outputs:\n{\n  \"a\": 1\n}" the slice is "{\n  \"a\": 1\n}", and the +2 takes in
        // the newline and the brace.
        return JsonNode.Parse(output[start..(output.IndexOf("\n}", start, StringComparison.Ordinal) + 2)])!;
    }

    /// <summary>
    /// Single fails the test when the first container has no env entry of that name, or more than
    /// one.
    /// </summary>
    private static JsonNode Env(JsonNode deployment, string name) =>
        deployment["spec"]!["template"]!["spec"]!["containers"]![0]!["env"]!.AsArray().Single(e => (string)e!["name"]! == name)!;

    private static List<string> VolumeNames(JsonNode deployment) =>
        deployment["spec"]!["template"]!["spec"]!["volumes"]!.AsArray().Select(v => (string)v!["name"]!).ToList();

    private static void AssertMountsOnlyDeclaredVolumes(JsonNode deployment)
    {
        var mounts = deployment["spec"]!["template"]!["spec"]!["containers"]![0]!["volumeMounts"]!.AsArray().Select(m => (string)m!["name"]!);
        // Assert.Subset checks that the second set lies within the first: every mounted name must
        // be a declared volume, while unmounted volumes are allowed.
        Assert.Subset(VolumeNames(deployment).ToHashSet(), mounts.ToHashSet());
    }

    private static void AssertBudgetGuards(string output, JsonNode deployment)
    {
        var name = (string)deployment["metadata"]!["name"]!;
        // The budget is found by the Deployment's metadata name plus "-pdb". Its selector must
        // match the pod template's app label, and minAvailable must equal replicas, for example 6
        // for productionv2.
        var budget = Block(output, $"+ kubernetes:policy/v1:PodDisruptionBudget {name}-pdb (provider k8s)")["spec"]!;
        Assert.Equal((string)deployment["spec"]!["template"]!["metadata"]!["labels"]!["app"]!, (string)budget["selector"]!["matchLabels"]!["app"]!);
        Assert.Equal((int)deployment["spec"]!["replicas"]!, (int)budget["minAvailable"]!);
    }

    private static void AssertOutputs(string output, string deployment)
    {
        var outputs = Block(output, "Outputs:");
        Assert.Equal(deployment, (string)outputs["deployment"]!);
        // For "auth/staging-auth-api" the service output must be "auth/staging-auth-api-svc".
        Assert.Equal(deployment + "-svc", (string)outputs["service"]!);
    }

    /// <summary>
    /// Walks up from the test binaries' folder, parent by parent, until one holds a stubs folder.
    /// </summary>
    private static string FindStubs(string directory) =>
        Directory.Exists(Path.Combine(directory, "stubs")) ? Path.Combine(directory, "stubs") : FindStubs(Path.GetDirectoryName(directory)!);
}
