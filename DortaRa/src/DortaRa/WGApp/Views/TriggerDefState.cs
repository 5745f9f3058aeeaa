namespace DortaRa.WGApp.Views
{
    /// <summary>
    /// State of a trigger on one target: Auto inherits the general target's setting, Off and On
    /// override it. The order is the toggle order.
    /// </summary>
    public enum TriggerDefState
    {
        Auto,
        Off,
        On,
    }
}
