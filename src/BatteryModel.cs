/*
 * Holds a battery snapshot: charge level, charging status and power source, using the battery
 * plugin's enums.
 */
using Plugin.Battery.Abstractions;

namespace DrataNor.Viewer
{
    public class BatteryModel
    {
        public int ChargePercent { get; set; }

        public BatteryStatus Status { get; set; }
        public PowerSource Source { get; set; }

    }
}
