using Xunit;

namespace Security.Tests.Service;

/// <summary>The tests that share one running stand-in and LanteLor.</summary>
[CollectionDefinition(Name)]
public class RunningService : ICollectionFixture<ServiceFixture>
{
    public const string Name = "Service";
}
