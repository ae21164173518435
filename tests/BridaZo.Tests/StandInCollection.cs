/*
 * Groups the StandIn test classes in one xUnit collection, which runs them one at a time.
 */
namespace BridaZo.Tests;

[CollectionDefinition("StandIn")]
public class StandInCollection { }
