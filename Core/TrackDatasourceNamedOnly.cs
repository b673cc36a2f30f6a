/*
 * Gives the Amazon, DJTunes.com and iTunes sources a shared base that only sets a name, label and
 * description and switches off searching, price rechecks, latest fetches and the shopping cart.
 */
using System.Collections.Generic;
using APICommon.Common;

namespace Core
{
    /// <summary>
    /// A store the program lists by name only: it fetches, searches and sells nothing.
    /// </summary>
    public abstract class TrackDatasourceNamedOnly : TrackDatasource
    {
        protected TrackDatasourceNamedOnly(string name, string label)
        {
            // The description is built from the label, so the label "DJTunes.com" gives "Tracks
            // from DJTunes.com".
            SetNameLabelAndDescription(name, label, "Tracks from " + label);
            CanSearch = false;
            CanRecheckPrices = false;
            CanGetLatest = false;
            CanUseShoppingCart = false;
            FindFriendly = false;
            UseWhenSearching = false;
            UseWhenRecheckingPrices = false;
            LosslessChargeType = APICommon.Common.LosslessChargeType.NotAvailable;
        }

        public override TrackFetchResult ExtractTrackDataFromResponse(string sourceUrl, string oResponseData, bool ignoreGenre, bool isSearch)
        {
            // Any response gives an empty track list, a null next URL and a row count of 0.
            return new TrackFetchResult(new List<DLL_Track>(), null, 0);
        }
    }

    public class TrackDatasourceAmazon : TrackDatasourceNamedOnly
    {
        public TrackDatasourceAmazon() : base("Amazon", "Amazon")
        {
        }
    }

    public class TrackDatasourceDjTunesCom : TrackDatasourceNamedOnly
    {
        public TrackDatasourceDjTunesCom() : base("DjTunesCom", "DJTunes.com")
        {
        }
    }

    public class TrackDatasourceiTunes : TrackDatasourceNamedOnly
    {
        public TrackDatasourceiTunes() : base("iTunes", "iTunes")
        {
        }
    }
}
