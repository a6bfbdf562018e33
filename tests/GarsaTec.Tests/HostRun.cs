/*
 * Starts the service host on a newly created PostgreSQL database, using a per-run copy of the
 * shipped settings.json, then feeds it command lines and parses what it writes. The constructor
 * copies and edits the settings. StartAsync creates the database before the first host start.
 * RestartAsync reads the saved file again, so a model edit takes effect only after SaveSettings
 * and a restart. Every host of one run writes into the same StringWriter, and RunLine returns only
 * the text added since its previous call; DisposeAsync stops the host and drops the database.
 */
using GarsaTec.Host;
using Newtonsoft.Json.Linq;
using Npgsql;

namespace GarsaTec.Tests;

/// <summary>
/// The host stand-in started on a fresh database with the shipped settings file, whose models a test
/// may change first. Each command gives back the lines the handlers published.
/// </summary>
public sealed class HostRun : IAsyncDisposable
{
    /// <summary>
    /// Points at the maintenance database postgres with PGUSER and PGPASSWORD, each defaulting to
    /// postgres, and with pooling off. Creating and dropping the test database goes through it, and
    /// Scalar copies it with only Database changed.
    /// </summary>
    private static readonly string Admin = new NpgsqlConnectionStringBuilder
    {
        Host = "localhost",
        Username = Environment.GetEnvironmentVariable("PGUSER") ?? "postgres",
        Password = Environment.GetEnvironmentVariable("PGPASSWORD") ?? "postgres",
        Database = "postgres",
        Pooling = false
    }.ConnectionString;

    private readonly StringWriter _output = new();
    /// <summary>
    /// Length of _output already handed back by RunLine; everything before this offset belongs to
    /// earlier commands.
    /// </summary>
    private int _read;

    public string Database { get; } = "backend_test_" + Guid.NewGuid().ToString("N");
    public string SettingsPath { get; }
    public JObject Settings { get; }
    public ServiceHost Host { get; private set; }

    private HostRun(Action<JArray> changeModels)
    {
        Settings = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "settings.json")));
        Settings["ConnectionManager"]!["ConnectionData"]!["backpay"]!["Database"] = Database;
        Settings["ConnectionManager"]!["ConnectionData"]!["backpay"]!["User Id"] = new NpgsqlConnectionStringBuilder(Admin).Username;
        Settings["ConnectionManager"]!["ConnectionData"]!["backpay"]!["Password"] = new NpgsqlConnectionStringBuilder(Admin).Password;
        changeModels?.Invoke(Models);
        // A fresh temporary directory per run, so separate runs never write to the same settings
        // file.
        SettingsPath = Path.Combine(Directory.CreateTempSubdirectory().FullName, "settings.json");
        SaveSettings();
    }

    public JArray Models => (JArray)Settings["Settings"]!["CRUD"]!["Models"]!;

    public JObject Model(string name) => Models.Cast<JObject>().Single(x => x.Value<string>("Name") == name);

    /// <summary>
    /// Keeps only the named models of the shipped settings.
    /// </summary>
    public static Action<JArray> Only(params string[] names) => models =>
    {
        // ToArray takes the list first, because removing tokens while enumerating the JArray would
        // change it mid-loop.
        foreach (var model in models.Where(x => !names.Contains(x.Value<string>("Name"))).ToArray())
            model.Remove();
    };

    public static async Task<HostRun> StartAsync(string mode, Action<JArray> changeModels = null)
    {
        var run = new HostRun(changeModels);
        // The database must exist before the host starts with settings that point to it.
        await run.AdminAsync($"CREATE DATABASE \"{run.Database}\"");
        await run.RestartAsync(mode);
        return run;
    }

    public async Task RestartAsync(string mode)
    {
        if (Host != null)
            await Host.DisposeAsync();
        Host = await ServiceHost.StartAsync(mode, SettingsPath, _output);
    }

    public void SaveSettings() => File.WriteAllText(SettingsPath, Settings.ToString());

    /// <summary>
    /// Runs one command and gives back what it published: the result code and its JSON.
    /// </summary>
    public async Task<(string Code, JObject Json)> Run(string command, object body)
    {
        var lines = await RunLine(new JObject { ["Command"] = command, ["Body"] = JToken.FromObject(body) }.ToString());
        return Assert.Single(lines);
    }

    public async Task<JObject> Ok(string command, object body)
    {
        var (code, json) = await Run(command, body);
        Assert.True(code == "Success", json.ToString());
        return json;
    }

    public async Task<(string Code, JObject Json)[]> RunLine(string line)
    {
        await Host.RunAsync(line);
        var text = _output.ToString();
        // If the host wrote "Success {...}\n" for this command, the slice holds one line and the
        // result is one pair ("Success", parsed object). Splitting on the first space only keeps
        // spaces inside the JSON intact.
        var lines = text[_read..].Split('\n', StringSplitOptions.RemoveEmptyEntries);
        _read = text.Length;
        return lines.Select(x => x.Split(' ', 2)).Select(x => (x[0], JObject.Parse(x[1]))).ToArray();
    }

    public async Task<object> Scalar(string sql)
    {
        await using var connection = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(Admin) { Database = Database }.ConnectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        return await command.ExecuteScalarAsync();
    }

    private async Task AdminAsync(string sql)
    {
        await using var connection = new NpgsqlConnection(Admin);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        await command.ExecuteNonQueryAsync();
    }

    public async ValueTask DisposeAsync()
    {
        if (Host != null)
            await Host.DisposeAsync();
        // Scalar opens pooled connections to the test database. Clearing the pools and forcing the
        // drop lets DROP DATABASE succeed even if sessions remain.
        NpgsqlConnection.ClearAllPools();
        await AdminAsync($"DROP DATABASE IF EXISTS \"{Database}\" WITH (FORCE)");
    }
}
