/*
 * A directed link from one element id to another, with their distance.
 */
namespace PipingManager.Actions;

public class ElementLink
{
    public long SourceId { get; set; }
    public long TargetId { get; set; }
    public double Distance { get; set; }
}
