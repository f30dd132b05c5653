/*
 * Four states a point can be in: stopped, boosted, normal or unconfigured.
 */
namespace Plugin.App.Enums
{
    public enum PointStatus
    {
        Stopped,
        Boosted,
        Normal,
        Unconfigured
    }
}
