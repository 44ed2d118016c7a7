/*
 * Checks two things about the host's composition. First, every service that AddServices registers
 * from the project's own assembly resolves from the test provider. Second, the ticketing client
 * sends the caller's credential as exactly one Bearer header. Compose puts Capture under every
 * HttpClient the factory builds, so no request leaves the process. Capture keeps the Authorization
 * header it last saw and answers 200 with an empty JSON array.
 */
using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using NorveLin.Configurations;
using NorveLin.External.Services;

namespace NorveLin.Tests;

/// <summary>Job 23: what AddServices registers resolves, and the ticketing client carries the caller's credential.</summary>
public class CompositionTests : ServiceTestBase
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own Capture and a header
    /// never carries over from another test.
    /// </summary>
    private readonly Capture _capture = new();

    /// <summary>
    /// The base registrations are added first. ConfigureAll then covers every named client, so the
    /// capture handler is used whatever name the ticketing client registers under.
    /// </summary>
    protected override void Compose(IServiceCollection services)
    {
        base.Compose(services);
        // Stands in for the network under the client's handlers, to see what would be sent.
        services.ConfigureAll<HttpClientFactoryOptions>(o => o.HttpMessageHandlerBuilderActions.Add(b => b.PrimaryHandler = _capture));
    }

    [Fact]
    public void EveryRegisteredServiceResolves()
    {
        // This second, throwaway collection only lists the descriptors AddServices adds. The
        // filter keeps those whose service or implementation type lives in DI_Root's assembly,
        // which drops the framework registrations that come along.
        var registered = new ServiceCollection().AddServices(new ConfigurationBuilder().AddInMemoryCollection(Settings).Build())
            .Where(d => d.ServiceType.Assembly == typeof(DI_Root).Assembly || d.ImplementationType?.Assembly == typeof(DI_Root).Assembly)
            .ToList();
        // Scoped services are resolved inside a scope, not from the root provider.
        using var scope = Provider.CreateScope();

        // A floor on the count, because Assert.All passes on an empty list; without it a filter
        // that matched nothing would let the test pass.
        Assert.True(registered.Count >= 15);
        Assert.All(registered, d => Assert.NotNull(scope.ServiceProvider.GetRequiredService(d.ServiceType)));
    }

    /// <summary>
    /// The header arrives either with its scheme or as a bare token. Both must come out as "Bearer
    /// xyz", so the prefix is neither doubled nor lost.
    /// </summary>
    [Theory]
    [InlineData("Bearer xyz")]
    [InlineData("xyz")]
    public async Task TicketingClientSendsCallersCredentialOnce(string incoming)
    {
        Get<IHttpContextAccessor>().HttpContext = new DefaultHttpContext { Request = { Headers = { Authorization = incoming } } };

        // The date range plays no part in the assertion. The call only has to send one request
        // through the handlers.
        await Get<ITicketingApi>().GetDueTicketsForAgentInRange(1, DateTime.Today, DateTime.Today);

        // This is the header as the primary handler saw it, after every delegating handler had
        // run.
        Assert.Equal("Bearer xyz", _capture.Authorization);
    }

    private sealed class Capture : HttpMessageHandler
    {
        public string? Authorization;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // AuthenticationHeaderValue prints its scheme and parameter separated by a space, so
            // scheme Bearer with parameter xyz gives "Bearer xyz". The value is null when no
            // header was sent.
            Authorization = request.Headers.Authorization?.ToString();
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("[]") });
        }
    }
}
