/*
 * Three drink sizes, from Small to Large, numbered 0 to 2.
 */
namespace CoffeeLibrary
{
    public enum DrinkSize
    {
        Small = 0,
        Medium = 1,
        Large = 2
    }
}
