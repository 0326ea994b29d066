/*
 * Three kinds of property, numbered 0, 1 and 2 in declaration order.
 */
namespace RalriFen.Client.Simple
{
    public enum PropertyType
    {
        Configuration = 0,
        Data,
        Dynamic
    }
}
