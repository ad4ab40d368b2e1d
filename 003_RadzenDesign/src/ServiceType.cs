/*
 * Enumerates five data service kinds, also stored on MethodSymbol.ServiceType.
 */
namespace Radzen.Design;

public enum ServiceType
{
    Database,
    Rest,
    OData,
    OpenApi,
    Collection
}
