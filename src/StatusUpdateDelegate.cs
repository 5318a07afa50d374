/*
 * Callback signature through which FWTools reports status text.
 */
namespace BrateVan
{
    public delegate void StatusUpdateDelegate(string status);
}
