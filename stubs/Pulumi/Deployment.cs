// Stand-in for the Pulumi package and the engine behind it: it runs the program once for the stack
// that PULUMI_STACK names, prints each resource as it is registered, then the stack outputs.
using System.Collections;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Pulumi;

public sealed class Deployment
{
    private static readonly JsonSerializerOptions Indented = new(JsonSerializerOptions.Default) { WriteIndented = true };

    public static Deployment Instance { get; private set; } = null!;

    public string StackName { get; }
    internal string ProjectName { get; }
    internal Dictionary<string, string> Config { get; }
    internal string BackendDirectory { get; }

    private Deployment()
    {
        StackName = Environment.GetEnvironmentVariable("PULUMI_STACK") ?? "";
        ProjectName = Environment.GetEnvironmentVariable("PULUMI_PROJECT") ?? "";
        Config = JsonSerializer.Deserialize<Dictionary<string, string>>(Environment.GetEnvironmentVariable("PULUMI_CONFIG") ?? "{}")!;
        var backend = Environment.GetEnvironmentVariable("PULUMI_BACKEND_URL") ?? "file://.";
        BackendDirectory = backend.StartsWith("file://") ? backend["file://".Length..] : backend;
    }

    /// <summary>Runs the program; 0 when it declared its resources, 1 when it failed.</summary>
    public static Task<int> RunAsync(Func<IDictionary<string, object?>> func)
    {
        try
        {
            Instance = new Deployment();
            var outputs = func();
            Console.WriteLine("Outputs:");
            Console.WriteLine(ToJson(outputs)!.ToJsonString(Indented));
            return Task.FromResult(0);
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("error: " + e.Message);
            return Task.FromResult(1);
        }
    }

    internal static void Register(string type, string name, object args, CustomResourceOptions? options)
    {
        var provider = options?.Provider is { } p ? $" (provider {p.Name})" : "";
        Console.WriteLine($"+ {type} {name}{provider}");
        Console.WriteLine(ToJson(args)!.ToJsonString(Indented));
    }

    /// <summary>Resolves inputs and outputs; args classes give their set properties, named as the API names them.</summary>
    private static JsonNode? ToJson(object? value)
    {
        switch (value)
        {
            case null:
                return null;
            case IResolvable resolvable:
                return ToJson(resolvable.Resolve());
            case string or int or bool:
                return JsonValue.Create(value);
            case JsonElement element:
                return JsonNode.Parse(element.GetRawText());
            case IDictionary map:
                var json = new JsonObject();
                foreach (DictionaryEntry entry in map)
                {
                    json[(string)entry.Key] = ToJson(entry.Value);
                }
                return json;
            case IEnumerable list:
                return new JsonArray(list.Cast<object?>().Select(ToJson).ToArray());
        }
        var fields = new JsonObject();
        foreach (var property in value.GetType().GetProperties())
        {
            var field = ToJson(property.GetValue(value));
            if (field is null || field is JsonObject { Count: 0 } || field is JsonArray { Count: 0 })
            {
                continue;
            }
            var name = property.GetCustomAttribute<InputAttribute>()?.Name ?? char.ToLowerInvariant(property.Name[0]) + property.Name[1..];
            fields[name] = field;
        }
        return fields;
    }
}

public sealed class Config
{
    private readonly string _name;

    public Config(string? name = null) => _name = name ?? Deployment.Instance.ProjectName;

    public string? Get(string key) => Deployment.Instance.Config.GetValueOrDefault($"{_name}:{key}");

    public string Require(string key) =>
        Get(key) ?? throw new InvalidOperationException($"Missing required configuration variable '{_name}:{key}'");
}

public static class Log
{
    /// <summary>
    /// This stub writes the message to the console, while the Pulumi SDK sends it to the engine.
    /// </summary>
    public static void Info(string message) => Console.WriteLine("info: " + message);
}

public sealed class CustomResourceOptions
{
    public CustomResource? Provider { get; set; }
}

public abstract class CustomResource
{
    internal string Name { get; }
    public Output<string> Id { get; }

    /// <summary>
    /// This stub fixes the id from a constructor argument, and registration only prints the type,
    /// name, provider and args. In the Pulumi SDK, the engine registers the resource and Id
    /// resolves later.
    /// </summary>
    protected CustomResource(string type, string name, object args, CustomResourceOptions? options, string id)
    {
        Name = name;
        Id = new Output<string>(id);
        Deployment.Register(type, name, args, options);
    }
}

/// <summary>Reads another stack's outputs from &lt;backend dir&gt;/&lt;stack name&gt;.json.</summary>
public sealed class StackReference : CustomResource
{
    private readonly Dictionary<string, JsonElement> _outputs;

    public StackReference(string name, CustomResourceOptions? options = null)
        : base("pulumi:pulumi:StackReference", name, new { Name = name }, options, name)
    {
        // This stub reads outputs from <backend dir>/<stack name>.json, while the Pulumi SDK's
        // StackReference gets them through the engine.
        var path = Path.Combine(Deployment.Instance.BackendDirectory, name + ".json");
        if (!File.Exists(path))
        {
            throw new InvalidOperationException($"unknown stack '{name}'");
        }
        _outputs = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(path))!;
    }

    public Output<object> RequireOutput(string name) =>
        _outputs.TryGetValue(name, out var value)
            ? new Output<object>(value)
            : throw new InvalidOperationException($"stack '{Name}' has no output '{name}'");
}
