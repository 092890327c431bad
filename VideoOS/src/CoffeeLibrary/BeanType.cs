/*
 * Five coffee bean choices, numbered 0 through 4 in order.
 */
namespace CoffeeLibrary
{
    public enum BeanType
    {
        House = 0,
        Breakfast = 1,
        DarkRoast = 2,
        LightRoast = 3,
        Organic = 4
    }
}
