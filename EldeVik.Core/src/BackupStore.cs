using System.Text.Json;

namespace EldeVik.Core;

/// <summary>Guarda o valor original de cada configuração antes de mexer, para reverter fielmente.</summary>
public sealed class BackupStore
{
    private readonly string _file;
    private readonly Dictionary<string, Dictionary<string, string>> _data;
    private readonly object _gate = new();

    public BackupStore(string? file = null)
    {
        _file = file ?? Path.Combine(Branding.DataDir, "backup.json");
        try
        {
            _data = File.Exists(_file)
                ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(_file)) ?? new()
                : new();
        }
        catch
        {
            // Se o JSON estiver corrompido, preservamos um .corrompido em vez de sobrescrever à força.
            try { File.Copy(_file, _file + ".corrompido", overwrite: true); } catch { }
            _data = new();
        }
    }

    /// <summary>
    /// The first value stored for a key wins, so applying the same tweak twice cannot replace the
    /// original with the already changed value.
    /// </summary>
    public void Remember(string tweakId, string key, string value)
    {
        lock (_gate)
        {
            if (!_data.TryGetValue(tweakId, out var m)) _data[tweakId] = m = new();
            if (m.ContainsKey(key)) return;        // já temos o valor ANTIGO; nunca sobrescrevemos
            m[key] = value;
            Save();
        }
    }

    /// <summary>
    /// Returns a copy, so callers can iterate it while other threads call Remember or Forget.
    /// Unknown ids give an empty map.
    /// </summary>
    public IReadOnlyDictionary<string, string> For(string tweakId)
    {
        lock (_gate) return _data.TryGetValue(tweakId, out var m) ? new Dictionary<string, string>(m) : new();
    }

    /// <summary>
    /// An id with an empty inner map counts as having no backup.
    /// </summary>
    public bool Has(string tweakId) { lock (_gate) return _data.TryGetValue(tweakId, out var m) && m.Count > 0; }

    public void Forget(string tweakId) { lock (_gate) { if (_data.Remove(tweakId)) Save(); } }

    public IReadOnlyList<string> TweakIds { get { lock (_gate) return _data.Keys.ToList(); } }

    /// <summary>
    /// Writes a temp file and then moves it over the target, so backup.json is either the old or
    /// the new full content, never half written.
    /// </summary>
    private void Save()
    {
        var tmp = _file + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(_data, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, _file, overwrite: true);   // escrita atômica: nunca perde o arquivo
    }
}
