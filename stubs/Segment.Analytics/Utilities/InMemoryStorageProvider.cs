/*
 * Stand-in for Segment's C# analytics client, which no package registry here serves: keeps the
 * messages that wait to be sent in memory, in the order they were made.
 */
namespace Segment.Analytics.Utilities;

/// <summary>
/// Keeps waiting messages in memory; they are lost when the process ends.
/// </summary>
public class InMemoryStorageProvider
{
    private readonly List<object> _messages = new();

    internal int Add(object message)
    {
        lock (_messages)
        {
            _messages.Add(message);
            return _messages.Count;
        }
    }

    internal List<object> Peek()
    {
        lock (_messages)
        {
            return _messages.ToList();
        }
    }

    internal void Remove(int count)
    {
        lock (_messages)
        {
            _messages.RemoveRange(0, count);
        }
    }
}
