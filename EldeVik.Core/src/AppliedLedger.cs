/*
 * Records which tweak ids are currently marked as applied, each with the local time it was last
 * marked, in applied.json. Every read and write takes one lock, and each change rewrites the whole
 * file.
 */
using System.Text.Json;
namespace EldeVik.Core;
/// <summary>Quais otimizações o LANRERO aplicou (diferente de ter 'backup': qualquer tweak guarda valor p/ reversão).</summary>
public sealed class AppliedLedger
{
    private readonly Dictionary<string, DateTime> _data;
    private readonly string _file = Path.Combine(Branding.DataDir, "applied.json");
    private readonly object _gate = new();
    public AppliedLedger()
    {
        try
        {
            _data = File.Exists(_file)
                ? JsonSerializer.Deserialize<Dictionary<string, DateTime>>(File.ReadAllText(_file)) ?? new()
                : new();
        }
        catch { _data = new(); }
    }
    public bool Contains(string id) { lock (_gate) return _data.ContainsKey(id); }
    public int Count { get { lock (_gate) return _data.Count; } }
    /// <summary>
    /// Returns the latest mark time across all ids, or null when nothing is marked. Marking an id
    /// again refreshes its time, so this value moves forward.
    /// </summary>
    public DateTime? LastRun { get { lock (_gate) return _data.Count == 0 ? null : _data.Values.Max(); } }
    public void Mark(string id) { lock (_gate) { _data[id] = DateTime.Now; Save(); } }
    public void Unmark(string id) { lock (_gate) { if (_data.Remove(id)) Save(); } }
    private void Save() => File.WriteAllText(_file, JsonSerializer.Serialize(_data, new JsonSerializerOptions { WriteIndented = true }));
}
