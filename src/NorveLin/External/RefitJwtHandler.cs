/*
 * Copies the incoming request's Authorization header onto outgoing HTTP calls as a Bearer token,
 * so called services see the caller's credentials.
 */
using Microsoft.AspNetCore.Http;
using System.Net.Http.Headers;

namespace NorveLin.External;

public class RefitJwtHandler : DelegatingHandler
{
    private readonly IHttpContextAccessor _httpContextAccessor;
    public RefitJwtHandler(IHttpContextAccessor httpContextAccessor)
    {
        _httpContextAccessor = httpContextAccessor;
    }
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        // Outside a request, HttpContext is null, so the token is null and no header is added.
        var token = _httpContextAccessor.HttpContext?.Request.Headers["Authorization"].ToString();
        if (!string.IsNullOrEmpty(token))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? token[7..] : token);
        return await base.SendAsync(request, cancellationToken);
    }
}
