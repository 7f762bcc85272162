/*
 * One named application setting, looked up by Key.
 */
namespace DALRONO.Core.Entities;

public class SystemSettingDef
{
    public int Id { get; set; }
    public string Key { get; set; } = null!;
    public string Value { get; set; } = null!;
}
