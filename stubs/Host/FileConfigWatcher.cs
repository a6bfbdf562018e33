// Stand-in for the service host's configuration watcher: one JSON settings file, watched for changes.
using Newtonsoft.Json.Linq;
using SAL.API;

namespace GarsaTec.Host;

public class FileConfigWatcher : IConfigWatcher, IDisposable
{
    private readonly string _path;
    private readonly FileSystemWatcher _fileWatcher;
    private readonly Dictionary<string, EventHandler<ConfigurationSectionChangedEventArgs>> _handlers = new();
    private readonly object _sync = new();
    private JObject _root;

    public FileConfigWatcher(string path)
    {
        _path = Path.GetFullPath(path);
        _root = JObject.Parse(File.ReadAllText(_path));
        _fileWatcher = new FileSystemWatcher(Path.GetDirectoryName(_path)!, Path.GetFileName(_path));
        _fileWatcher.Changed += (_, _) => Reload();
        _fileWatcher.EnableRaisingEvents = true;
    }

    public JObject GetSection(string name)
    {
        lock (_sync)
            return _root[name] as JObject;
    }

    public void Subscribe(string section, EventHandler<ConfigurationSectionChangedEventArgs> handler)
    {
        lock (_sync)
            _handlers[section] = _handlers.GetValueOrDefault(section) + handler;
    }

    public void UnSubscribe(string section, EventHandler<ConfigurationSectionChangedEventArgs> handler)
    {
        lock (_sync)
            _handlers[section] = _handlers.GetValueOrDefault(section) - handler;
    }

    /// <summary>
    /// Reads the file again and raises the subscribers of every section whose content changed. A file
    /// caught half written is skipped; the next change event reads it whole.
    /// </summary>
    public void Reload()
    {
        lock (_sync)
        {
            JObject root;
            try { root = JObject.Parse(File.ReadAllText(_path)); }
            catch (Exception e) when (e is IOException or Newtonsoft.Json.JsonException) { return; }

            var changed = _handlers.Keys.Where(x => !JToken.DeepEquals(_root[x], root[x])).ToArray();
            _root = root;
            foreach (var section in changed)
                _handlers[section]?.Invoke(this, new ConfigurationSectionChangedEventArgs(section));
        }
    }

    public void Dispose() => _fileWatcher.Dispose();
}
