// Stand-in for Windows: one data item of an event from events.json in the machine folder.
namespace System.Diagnostics.Eventing.Reader;

/// <summary>One data item of an event.</summary>
public sealed class EventProperty
{
    internal EventProperty(object? value) => Value = value;

    /// <summary>The item's value: a string, number or boolean as events.json gives it.</summary>
    public object? Value { get; }
}
