/*
 * Applies a fixed list of registry values. Before changing each one it backs up the old value
 * under the tweak Id and RegValue.Key, and on revert it restores from those entries.
 */
namespace EldeVik.Core.Tweaks;

/// <summary>Ajuste declarativo: conjunto de valores que precisam estar como desejado.</summary>
public sealed class RegistryTweak : Tweak
{
    public required RegValue[] Values { get; init; }

    public override TweakStatus Check(SystemInfo sys)
    {
        var matched = Values.Count(v => Reg.Matches(v));
        return TweakStatus.Of(matched, Values.Length);
    }

    public override void Apply(SystemInfo sys, BackupStore backup)
    {
        foreach (var v in Values)
        {
            // Values already as desired are neither backed up nor rewritten.
            if (Reg.Matches(v)) continue;
            backup.Remember(Id, v.Key, Reg.Serialize(v.Hive, v.Path, v.Name));
            Reg.Write(v.Hive, v.Path, v.Name, v.Kind, v.Value);
        }
    }

    public override void Revert(SystemInfo sys, BackupStore backup)
    {
        foreach (var (key, saved) in backup.For(Id))
        {
            // Backup entries whose key matches no current value are skipped.
            var v = Values.FirstOrDefault(x => x.Key == key);
            if (v is not null) Reg.Restore(v.Hive, v.Path, v.Name, saved);
        }
    }
}
