using Microsoft.Extensions.DependencyInjection;

namespace Dormetia.KnowledgeStore.Extensions;

/// <summary>
/// Registers the knowledge store in a service container.
/// </summary>
public static class KnowledgeStoreServiceCollectionExtensions
{
    /// <summary>
    /// One store for the whole process, created from the options on first use.
    /// </summary>
    public static IServiceCollection AddDormetiaKnowledgeStore(this IServiceCollection services, KnowledgeStoreOptions options)
    {
        return services.AddSingleton(_ => KnowledgeStoreFactory.Create(options));
    }
}
