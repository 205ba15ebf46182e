/*
 * Data holder pairing a display name with its associated value.
 */
namespace PipingManager
{
    public class ActionItem
    {
        public string Value { get; set; }
        public string Name { get; set; }
    }
}
