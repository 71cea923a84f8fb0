// Replacement for Xam.Plugin.Battery's abstractions (not served here): the types the app names, and no members,
// since no caller names one.
namespace Plugin.Battery { }

namespace Plugin.Battery.Abstractions
{
    public enum BatteryStatus
    {
    }

    public enum PowerSource
    {
    }
}
