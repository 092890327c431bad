/*
 * Flavoring bit flags that combine with OR, e.g. Hazelnut | Vanilla gives 36.
 */
using System;

namespace CoffeeLibrary
{
    [Flags]
    public enum Flavorings
    {
        None = 0,
        JumpToPriorStep = 1,
        Gingerbread = 2,
        Hazelnut = 4,
        IrishCream = 8,
        Pumpkin = 16,
        Vanilla = 32
    }
}
