using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using NorveLin.Configurations;

namespace NorveLin.Tests;

/// <summary>Job 23: what AddServices registers resolves from a request's scope.</summary>
public class CompositionTests : ServiceTestBase
{
    [Fact]
    public void EveryRegisteredServiceResolves()
    {
        var registered = new ServiceCollection().AddServices(new ConfigurationBuilder().AddInMemoryCollection(Settings).Build())
            .Where(d => d.ServiceType.Assembly == typeof(DI_Root).Assembly || d.ImplementationType?.Assembly == typeof(DI_Root).Assembly)
            .ToList();
        using var scope = Provider.CreateScope();

        Assert.True(registered.Count >= 15);
        Assert.All(registered, d => Assert.NotNull(scope.ServiceProvider.GetRequiredService(d.ServiceType)));
    }
}
