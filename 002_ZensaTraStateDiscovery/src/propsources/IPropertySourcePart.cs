/*
 * Defines the node contract for expression trees that compute an optional number from a device.
 */
using ZensaTra.StateDiscovery.model;

namespace ZensaTra.StateDiscovery.propsources
{
    interface IPropertySourcePart
    {
        double? GetValue(S3DPBDevice dev);
    }
}
