/*
 * Declares two immutable records: one of string fields describing a hardware entry, one pairing an
 * id with a label.
 */
namespace SanDesktop;

internal sealed record HardwareItem(
    string Id,
    string Name,
    string Architecture,
    string Role,
    string Status,
    string Requirements,
    string Instructions,
    string PackageStatus,
    string Evidence);

internal sealed record ProfileChoice(string Id, string Label)
{
    /// <summary>
    /// String conversion yields only the label, replacing the record's default text that lists both
    /// properties.
    /// </summary>
    public override string ToString() => Label;
}
