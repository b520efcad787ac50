/*
 * Authenticates each request by comparing the X-Api-Key header with a key read from configuration,
 * looked up first under "ApiKey" and then under "Dormetia:ApiKey". If no key is configured, the
 * header is missing or the values differ, authentication fails. Otherwise the request gets a
 * principal named "mcp-client" under the ApiKey scheme.
 */
using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;

namespace Dormetia.Mcp;

/// <summary>
/// API-key authentication handler for the Dormetia MCP server.
/// Validates the X-Api-Key header against the configured API key.
/// </summary>
public class ApiKeyAuthHandler : AuthenticationHandler<AuthenticationSchemeOptions>
{
    /// <summary>
    /// Serves both as the registered scheme name and as the first configuration key looked up for
    /// the expected value.
    /// </summary>
    public const string SchemeName = "ApiKey";
    private const string HeaderName = "X-Api-Key";

    private readonly IConfiguration _configuration;

    public ApiKeyAuthHandler(
        IOptionsMonitor<AuthenticationSchemeOptions> options,
        ILoggerFactory logger,
        UrlEncoder encoder,
        IConfiguration configuration)
        : base(options, logger, encoder)
    {
        _configuration = configuration;
    }

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        // Get API key from configuration (key: ApiKey)
        var expectedApiKey = _configuration[SchemeName] ?? _configuration["Dormetia:ApiKey"];

        // If no API key configured, reject all requests
        if (string.IsNullOrWhiteSpace(expectedApiKey))
        {
            Logger.LogWarning("No API key configured — MCP server is rejecting all requests!");
            // Failing here keeps an unset key from letting requests in, and a key made only of
            // whitespace counts as unset.
            return Task.FromResult(AuthenticateResult.Fail("No API key configured"));
        }

        // Check for API key header
        if (!Request.Headers.TryGetValue(HeaderName, out var apiKeyHeader))
        {
            return Task.FromResult(AuthenticateResult.Fail("Missing X-Api-Key header"));
        }

        // Validate the API key
        if (apiKeyHeader != expectedApiKey)
        {
            // The header is compared with the configured key ordinally and case-sensitively, so
            // "abc" does not match "ABC".
            return Task.FromResult(AuthenticateResult.Fail("Invalid API key"));
        }

        // Set up user identity with API key auth
        var claimsList = new[]
        {
            new Claim(ClaimTypes.Name, "mcp-client")
        };
        // Passing the scheme name as the authentication type marks the identity as authenticated,
        // and every caller holding the key gets the same fixed name.
        var identity = new ClaimsIdentity(claimsList, SchemeName);
        var principal = new ClaimsPrincipal(identity);
        var ticket = new AuthenticationTicket(principal, SchemeName);

        return Task.FromResult(AuthenticateResult.Success(ticket));
    }
}
