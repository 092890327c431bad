/*
 * Three levels for an option's value: None, Optional or Required, numbered 0 to 2.
 */
namespace Mono.Options
{
    public enum OptionValueType
    {
        None = 0,
        Optional = 1,
        Required = 2
    }
}
