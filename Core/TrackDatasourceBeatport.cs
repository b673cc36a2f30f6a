/*
 * Specializes the HTML datasource for one store's cart and pricing. The cart method writes a JSON
 * list of items into the query string of AddToCartURL. For each track it takes the catalogue
 * number of the price whose format matches MP3 or WAV. The currency method asks CurrencyManager
 * for the continent first, and only for North America does it defer to CurrencyManager again.
 */
using System.Collections.Generic;
using APICommon.Common;
using APICommon.TrackDatasourceConfig;

namespace Core
{
    public class TrackDatasourceBeatport : TrackDatasourceHtml
    {
        internal TrackDatasourceBeatport(TrackDatasourceConfig config) : base(config)
        {
        }

        /// <summary>
        /// Example: two tracks where only the first has an MP3 price, with CatNumber 123, and
        /// lossless false give AddToCartURL + "?{\"items\":[{\"type\":\"track\",\"id\":123}]}". A
        /// track with no matching format is skipped, and an empty list still yields an empty items
        /// array.
        /// </summary>
        internal override string GetAddTracksToCartURL(List<DLL_Track> tracks, bool lossless)
        {
            string addToCart = "{\"items\":[";
            for (int i = 0; i < tracks.Count; i++)
            {
                string trackID = "";
                // The first price whose Format contains the wanted text wins, and later matches
                // for the same track are ignored.
                foreach (DLL_TrackPrice price in tracks[i].Prices)
                {
                    if ((!lossless && price.Format.Contains("MP3")) || (lossless && price.Format.Contains("WAV")))
                    {
                        trackID = price.CatNumber;
                        break;
                    }
                }
                if (!string.IsNullOrEmpty(trackID))
                {
                    // A comma goes before every item but the first one added, so a track left out
                    // leaves no stray comma.
                    if (!addToCart.EndsWith("["))
                    {
                        addToCart += ",";
                    }
                    addToCart += "{\"type\":\"track\",\"id\":" + trackID + "}";
                }
            }
            addToCart += "]}";
            return AddToCartURL + "?" + addToCart;
        }

        /// <summary>
        /// GBP and EUR always get 20.0 whatever the configuration holds; any other code, null
        /// included, falls to the configured TaxRate.
        /// </summary>
        public override double GetTaxRate(string currencyCode)
        {
            switch (currencyCode)
            {
                case "GBP":
                    return 20.0;
                case "EUR":
                    return 20.0;
                default:
                    return TaxRate;
            }
        }

        public override string CurrencyCodeFromGeoLocation(string geoLocationCountryCode)
        {
            var continentCode = CurrencyManager.ResolveCountryCodeToContinentCode(geoLocationCountryCode);
            // In Europe, GB gives GBP and every other country gives EUR. In Oceania only AU gives
            // AUD, and in Asia only JP gives EUR. Any other continent code gives USD. Country
            // codes are compared case-sensitively.
            switch (continentCode)
            {
                case "EU":
                    // beatport charge in GBP for UK for some reason...
                    return (!geoLocationCountryCode.Equals("GB")) ? "EUR" : "GBP";
                case "NA":
                    return CurrencyManager.ResolveGeoLocationToCurrency(geoLocationCountryCode);
                case "OC":
                    return (geoLocationCountryCode.Equals("AU")) ? "AUD" : "USD";
                case "AS":
                    return (geoLocationCountryCode.Equals("JP")) ? "EUR" : "USD";
                default:
                    return "USD";
            }
        }
    }
}
