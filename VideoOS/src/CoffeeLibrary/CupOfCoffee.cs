namespace CoffeeLibrary
{
    /// <summary>
    /// The business object of the coffee sample wizard: the choices made so far.
    /// </summary>
    public class CupOfCoffee
    {
        public Flavorings Flavorings { get; set; }

        public Temperature Temperature { get; set; }
    }
}
