namespace ItsMine.Core.Services;

/// <summary>
/// In-process event bus: each published event is handed, on the publisher's thread, to the
/// handlers subscribed to its type.
/// </summary>
public sealed class EventBus : IEventBus
{
    private readonly object syncRoot = new();
    private readonly Dictionary<Type, List<Delegate>> handlers = new();

    public void Subscribe<TEvent>(Action<TEvent> handler)
    {
        lock (syncRoot)
        {
            if (!handlers.TryGetValue(typeof(TEvent), out var eventHandlers))
            {
                eventHandlers = new List<Delegate>();
                handlers[typeof(TEvent)] = eventHandlers;
            }

            eventHandlers.Add(handler);
        }
    }

    public void Publish<TEvent>(TEvent eventData)
    {
        Delegate[] eventHandlers;
        lock (syncRoot)
        {
            eventHandlers = handlers.TryGetValue(typeof(TEvent), out var subscribed)
                ? subscribed.ToArray()
                : [];
        }

        foreach (var handler in eventHandlers)
        {
            ((Action<TEvent>)handler)(eventData);
        }
    }
}
