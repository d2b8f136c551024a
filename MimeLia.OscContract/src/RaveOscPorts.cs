/*
 * Default port numbers, broadcast on 7000 and queries on 7001.
 */
namespace MimeLia.OscContract;

public static class RaveOscPorts
{
    public const int DefaultBroadcast = 7000;
    public const int DefaultQuery = 7001;
}
