/*
 * Defines an internal void callback type taking two strings, detailUrl and returnAirport.
 */
namespace FenriTor.Indexus.BusinessObject.Loader.Merchants.DE.Flight
{
    internal delegate void DeletegateDetailDoc(string detailUrl, string returnAirport);
}
