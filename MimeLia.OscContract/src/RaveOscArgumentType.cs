/*
 * Wire value kinds that an OSC argument descriptor can declare.
 */
namespace MimeLia.OscContract;

public enum RaveOscArgumentType
{
    WholeNumber,
    FractionalNumber,
    Text
}
