/*
 * Describes a device by its manufacturer and model, both read-only strings.
 */
namespace ElectronService.Common
{
    public interface IDevice
    {
        string Manufacturer { get; }

        string Model { get; }
    }
}
