/*
 * Supplies the client metadata attached to backend requests.
 */
namespace BrileZa.Windows.Core.Backend;

public interface IClientRequestMetadataProvider
{
    ClientRequestMetadata GetMetadata();
}
