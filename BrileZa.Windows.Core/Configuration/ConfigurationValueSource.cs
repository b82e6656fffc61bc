/*
 * Records where a configuration value came from, or that none was found.
 */
namespace BrileZa.Windows.Core.Configuration;

public enum ConfigurationValueSource
{
    Missing,
    EnvironmentVariable,
    AppSettingsLocalJson,
    AppSettingsJson
}
