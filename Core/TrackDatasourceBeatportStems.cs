/*
 * Narrows the cart URL to stem products while keeping the parent's tax and currency rules. It
 * rebuilds the JSON item list using each track's catalogue number from the price whose format
 * contains "stem-lossy" or "stem-lossless", and it tags each item with type "stem".
 */
using System.Collections.Generic;
using APICommon.Common;
using APICommon.TrackDatasourceConfig;

namespace Core
{
    public class TrackDatasourceBeatportStems : TrackDatasourceBeatport
    {
        internal TrackDatasourceBeatportStems(TrackDatasourceConfig config) : base(config)
        {
        }

        internal override string GetAddTracksToCartURL(List<DLL_Track> tracks, bool lossless)
        {
            string addToCart = "{\"items\":[";
            for (int i = 0; i < tracks.Count; i++)
            {
                string trackID = "";
                foreach (DLL_TrackPrice price in tracks[i].Prices)
                {
                    // && binds tighter than ||, so this reads as (not lossless and a lossy stem)
                    // or (lossless and a lossless stem), the same grouping the parent writes out
                    // explicitly.
                    if (!lossless && price.Format.Contains("stem-lossy") ||
                        lossless && price.Format.Contains("stem-lossless"))
                    {
                        trackID = price.CatNumber;
                        break;
                    }
                }
                if (!string.IsNullOrEmpty(trackID))
                {
                    if (!addToCart.EndsWith("["))
                    {
                        addToCart += ",";
                    }
                    addToCart += "{\"type\":\"stem\",\"id\":" + trackID + "}";
                }
            }
            addToCart += "]}";
            return AddToCartURL + "?" + addToCart;
        }
    }
}
