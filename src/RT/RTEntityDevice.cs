/*
 * Checks that DEVICE can perform an operation before RTEntity runs it, returning a reason on
 * refusal.
 */
using Torrozo.Core.RT.Device;

namespace Torrozo.RT
{
    public partial class RTEntity
    {
        /// <summary>
        /// Refuses an operation that no device registered.
        /// </summary>
        bool CheckDeviceOperation(string name, string operation, out string reason)
        {
            // Name "Heater" and operation "On" are looked up as "Heater.On".
            if (!DEVICE.CanDo($"{name}.{operation}"))
            {
                reason = $"Device {name} has no operation {operation}";
                return false;
            }
            reason = string.Empty;
            return true;
        }
    }
}
