/*
 * Supplies read-only settings: an API key, a connection string and a dependency-tracking flag.
 */
namespace dalnefen.Toolkit14
{
    public interface IAIKeyProvider
    {
        string AuthenticationApiKey { get; }
        string ConnectionString { get; }
        bool TrackDependency { get; }
    }
}
