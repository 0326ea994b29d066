namespace Torleren.Platform.Collections.Generic
{
    /// <summary>
    /// A map in which each key has one value and each value one key (an operation's task and the
    /// buffer of the call that started it). The instance keeps one per kind of call; the code here
    /// only holds it in its root.
    /// </summary>
    internal class DictionaryOneToOne<TKey, TValue>
    {
    }
}
