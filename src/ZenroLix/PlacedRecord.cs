/*
 * Holds one placed fixture's saved id, position, rotation, active flag, channel, text and extra
 * values; Active stays true when absent.
 */
namespace ZenroLix;

/// <summary>One placed map fixture as read from JSON. Members a record does
/// not contain keep their defaults.</summary>
public sealed class PlacedRecord
{
    public string Id { get; set; }
    public float[] Pos { get; set; }
    public float[] Rot { get; set; }
    public bool Active { get; set; } = true;
    public int Channel { get; set; }
    public string Text { get; set; }
    public float[] Extra { get; set; }
}
