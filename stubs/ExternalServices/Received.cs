/*
 * What the stand-in accepted, by kind (sms, mail, wecom), newest last, at most 1000 of each.
 */
using System.Collections.Concurrent;

namespace ExternalServices;

public class Received
{
    private readonly ConcurrentDictionary<string, ConcurrentQueue<object>> _items = new();

    public void Add(string kind, object item)
    {
        var queue = _items.GetOrAdd(kind, _ => new ConcurrentQueue<object>());
        queue.Enqueue(new { receivedAt = DateTime.Now, item });
        while (queue.Count > 1000 && queue.TryDequeue(out _))
        {
        }
    }

    public IEnumerable<object> List(string kind) => _items.TryGetValue(kind, out var queue) ? queue.ToArray() : [];
}
