namespace BridaZo.Tests;

/// <summary>Tests that point this process's stand-in at a machine of their own (<see cref="StandInMachine.Enter"/>); they run one at a time.</summary>
[CollectionDefinition("StandIn")]
public class StandInCollection { }
