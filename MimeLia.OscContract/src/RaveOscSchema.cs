/*
 * Contract schema version, held as one integer constant set to 4.
 */
namespace MimeLia.OscContract;

public static class RaveOscSchema
{
    public const int Version = 4;
}
