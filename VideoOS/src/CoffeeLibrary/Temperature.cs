/*
 * Three serving temperatures, numbered 0 to 2; Normal is the default value.
 */
namespace CoffeeLibrary
{
    public enum Temperature
    {
        Normal = 0,
        ExtraHot = 1,
        WithIce = 2
    }
}
