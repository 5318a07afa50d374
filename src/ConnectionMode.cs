/*
 * Names the two connection modes, Online and Offline.
 */
namespace BrateVan
{
    enum ConnectionMode
    {
        Online,
        Offline
    }
}
