// Stand-in for the store platform's Windows.Foundation.Collections.ValueSet: a string-to-object map.
namespace Windows.Foundation.Collections
{
    public sealed class ValueSet : global::System.Collections.Generic.Dictionary<string, object>
    {
    }
}
