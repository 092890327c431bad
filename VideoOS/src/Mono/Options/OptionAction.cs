/*
 * Callback that receives a key and a value of generic types.
 */
namespace Mono.Options
{
    public delegate void OptionAction<TKey, TValue>(TKey key, TValue value);
}
