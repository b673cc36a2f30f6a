/*
 * Reads track listings for one download store from its HTML pages, and configures how that store
 * is queried, priced and used for a cart. The constructor fills the base TrackDatasource settings.
 * These are a genre map, URL templates with placeholder tokens, currency handling and lossless
 * pricing. ExtractTrackDataFromResponse walks the track rows of a fetched page, pulls each field
 * in its own try block so one bad field does not drop the row, and drops rows with no parseable
 * date or no price table. It also stops at the first row older than the date threshold. Raw price
 * strings go through ConvertRawPriceToCurrency, and the result carries the kept tracks plus the
 * next-page link.
 */
using System;
using System.Collections.Generic;
using log4net;
using System.Web;
using System.Json;
using System.Globalization;
using HtmlAgilityPack;
using Newtonsoft.Json;
using APICommon.Common;
using System.Linq;

namespace Core
{
  public class TrackDatasourceTrackItDown : TrackDatasource
  {
    public TrackDatasourceTrackItDown() {
      // Keys are the display genre names; values are the lowercase, underscore-joined slugs in the
      // form the genre placeholder of the new-releases URL template takes.
      Genres = new Dictionary<string, string>()
                         {
                             {"Breaks","breaks"},
                             {"Deep / Tech House","tech_house_minimal"},
                             {"Drum and Bass","drum_and_bass"},
                             {"Dubstep","dubstep"},
                             {"Hard Dance","hard_dance"},
                             {"Hardcore","hardcore"},
                             {"Hardstyle","hardstyle"},
                             {"House / Electro","house"},
                             {"Sample Packs","sample_packs"},
                             {"Techno","techno"},
                             {"Trance","trance"}
                         };
      BaseDatasourceURLs.Add("http://www.trackitdown.net/genre/__GenreString__/new_releases.html");
      BaseSearchURL = "https://www.trackitdown.net/search/keyword?q=__LOOSETERM__";
      IgnoreGenreWhenSearching = false;
      BaseDatasourceDomain = "http://www.trackitdown.net";
      SetNameLabelAndDescription("TrackItDown", "Trackitdown", "Tracks from Trackitdown.net");
      ContentFetcher.SetUserAgent(ApplicationLogic.UserAgentString);
      DateFormat = "yyyy-MM-dd";
      TaxRate = 0.00;
      // This 0.20 is only the fallback that GetLosslessWeighting returns for a currency outside
      // its four cases.
      LosslessWeighting = 0.20f;
      LosslessChargeType = APICommon.Common.LosslessChargeType.OnWeightedPrice;
      CurrencyNeedsSettingOnSession = true;
      // The currency is fixed by a request on the session (see SetCurrencyOnSession) rather than
      // read from each page.
      CurrencyDefinitionType = CurrencyDefinitionTypes.WhenSettingCurrencyOnSession;
      DefaultCurrencyCode = "GBP";
      CartRequiresLogin = false;
      CartLoginURL = "https://www.trackitdown.net/basket/";
      ViewCartURL = "https://www.trackitdown.net/basket/";
      // The catalogue placeholder matches the data-track-id value stored on each PriceData below,
      // and the format placeholder is filled by ReplaceFormatToken.
      AddToCartURL = "https://www.trackitdown.net/basket/add/__CATNO__.json?format=__FORMAT__";
    }

    internal override string ReplaceFormatToken(string url, bool lossless)
    {
     // For example "...?format=__FORMAT__" becomes "...?format=WAV" when lossless, otherwise
     // "...?format=320MP3".
     return url.Replace("__FORMAT__", lossless ? "WAV" : "320MP3");
    }

    public override string CurrencyCodeFromGeoLocation(string geoLocationCountryCode)
    {
      string resolvedCurrencyCode = CurrencyManager.ResolveGeoLocationToCurrency(geoLocationCountryCode);
      // Only these four resolved codes are used as they are; any other country's currency falls
      // back to DefaultCurrencyCode (GBP).
      if (
        resolvedCurrencyCode.Equals("GBP")
        ||
        resolvedCurrencyCode.Equals("EUR")
        ||
        resolvedCurrencyCode.Equals("USD")  
        ||
        resolvedCurrencyCode.Equals("AUD")
        )
      {
        return resolvedCurrencyCode;
      }

      return DefaultCurrencyCode;
    }

    public override void SetCurrencyOnSession()
    {
      LogWriter.Debug("SETTING CURRENCY [" + GetCurrencyCode() + "]");
      try
      {
        // A plain GET to the store's change-currency endpoint; the response body is only logged.
        string preSearchUrl = "http://www.trackitdown.net/basket/change_currency?currency=" + GetCurrencyCode();        
        String preSearchResponse = ContentFetcher.GetContent(preSearchUrl);
        LogWriter.Debug("Response[" + preSearchResponse + "]");
      }
      catch (ContentFetchException ex)
      {
        LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, GetName() + " Failed setting currency on session"));
        // Rethrown after logging so the caller knows the session currency was not changed.
        throw;
      }      
    }

    public override double GetLosslessWeighting(string currencyCode, double basePrice)
    {
      // Fixed per-currency constants; basePrice does not affect the result.
      switch (currencyCode)
      {
        case "GBP":
          return 0.26f;
        case "USD":
          return 0.44f;
        case "AUD":
          return 0.43f;
        case "EUR":
          return 0.34f;
        default:
          LogWriter.Warn("No lossless weighting found for currency [" + currencyCode + "], returning default [" + LosslessWeighting + "]");
          return LosslessWeighting;
      }

      
    }       

    public override TrackFetchResult ExtractTrackDataFromResponse(string sourceUrl, string oResponseData, Boolean ignoreGenre, Boolean isSearch)
    {
      HtmlDocument htmlDoc = new HtmlDocument();
      // ElementsFlags is static, so this affects all HtmlAgilityPack parsing in the process.
      // Without the form flag, the parser nests a form's children inside it like any other
      // element, so the XPath queries below can reach rows within a form.
      HtmlNode.ElementsFlags.Remove("form");

      htmlDoc.LoadHtml(oResponseData);
      LogWriter.Debug("HTML loaded");
      string nextURL = null;
      System.Collections.Generic.List<DLL_Track> tracks = new System.Collections.Generic.List<DLL_Track>();
      Boolean olderTrackFound = false;
      int rawTracksFound = 0;

      HtmlAgilityPack.HtmlNode trackList = htmlDoc.DocumentNode.SelectSingleNode(".//div[@class='trackList tracks']");
      HtmlAgilityPack.HtmlNodeCollection trackRows = null;

      try
      {
        // When the track list div is missing, trackList is null and this line throws; the catch
        // logs it and trackRows stays null, so the page yields no tracks.
        trackRows = trackList.SelectNodes(".//div[@class='track']");
      }
      catch (Exception ex)
      {
        LogWriter.Error("[TrackItDown] " + ErrorHandler.ExtractExceptionInfo(ex, "No track rows found"));
      }

      if (trackRows != null)
      {
        for (int n = 0; n < trackRows.Count; n++)
        {

          // Stopping mid-page keeps the tracks collected so far, and the next-page link is still
          // read below.
          if (BackgroundJobManager.StopIsPending()) { break; }

          HtmlAgilityPack.HtmlNode trackRow = trackRows[n];
          HtmlAgilityPack.HtmlNode heading = trackRow.SelectSingleNode("./div[@class='heading']");
          HtmlAgilityPack.HtmlNode body = trackRow.SelectSingleNode("./div[@class='body']");
          LogWriter.Debug("HEADING ROW[" + heading.InnerHtml + "]");
          LogWriter.Debug("BODY ROW[" + body.InnerHtml + "]");

          // parse the trackRow content
          String title = "";
          try
          {
            if (heading.SelectSingleNode(".//a/strong") != null)
            {
              title = StringHelper.DecodeHTMLEntities(heading.SelectSingleNode(".//a/strong").InnerText);
              // The last " - " separates name and mix. For example "Song - Original Mix" becomes
              // "Song (Original Mix)", and "A - B - C" becomes "A - B (C)".
              if (title.LastIndexOf(" - ", StringComparison.Ordinal) > -1)
              {
                string trackpart = title.Substring(0, title.LastIndexOf(" - ", StringComparison.Ordinal));
                string mixpart = title.Substring(title.LastIndexOf(" - ", StringComparison.Ordinal)+3, title.Length - (title.LastIndexOf(" - ", StringComparison.Ordinal) + 3));
                title = trackpart + " (" + mixpart + ")";
              }
              title = title.Trim();
              LogWriter.Debug("DEBUG Title[" + title + "]");
            }
          }
          catch (Exception ex)
          {
            LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, GetName() + " Failed extracting title"));
          }

          string moreInfoUrl = "";
          try
          {
            if (heading.SelectSingleNode(".//a") != null)
            {
              var attributes = heading.SelectSingleNode(".//a").Attributes;
              // The href is taken by attribute position (the first attribute), not by name, and
              // prefixed with the site root.
              moreInfoUrl = "http://www.trackitdown.net" + attributes[0].Value;
              LogWriter.Debug("DEBUG MoreInfo[" + moreInfoUrl + "]");
            }
          }
          catch (Exception ex)
          {
            LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, GetName() + " Failed extracting more info URL"));
          }

          String artist = "";
          try
          {
            // The artist is the link inside the second div of the body.
            if (body.SelectSingleNode(".//div[2]/a") != null)
            {
              artist = StringHelper.DecodeHTMLEntities(body.SelectSingleNode(".//div[2]/a").InnerText).Trim();
              LogWriter.Debug("DEBUG Artist[" + artist + "]");
            }
          }
          catch (Exception ex)
          {
            LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, GetName() + " Failed extracting artist"));
          }

          String remixer = "";
          try
          {
            if (body.SelectSingleNode(".//a[@class='remixerName']") != null)
            {
              remixer = StringHelper.DecodeHTMLEntities(body.SelectSingleNode(".//a[@class='remixerName']").InnerText).Trim();
              LogWriter.Debug("DEBUG Remixer[" + remixer + "]");
            }
          }
          catch (Exception ex)
          {
            LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, GetName() + " Failed extracting publishing label"));
          }

          String label = "";
          try
          {
            if (body.SelectSingleNode(".//a[@class='labelName']") != null)
            {
              label = StringHelper.DecodeHTMLEntities(body.SelectSingleNode(".//a[@class='labelName']").InnerText).Trim();
              LogWriter.Debug("DEBUG Label[" + label + "]");
            }
          }
          catch (Exception ex)
          {
            LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, GetName() + " Failed extracting publishing label"));
          }

          string[] genre = new string[] { };
          try
          {
            if (body.SelectSingleNode(".//a[@class='genreName']") != null)
            {
              var genreName = StringHelper.DecodeHTMLEntities(body.SelectSingleNode(".//a[@class='genreName']").InnerText);
              genre = new string[] { genreName };
              LogWriter.Debug("DEBUG Genre[" + genreName + "]");
            }
          }
          catch (Exception ex)
          {
            LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, GetName() + " Failed extracting genre"));
          }

          DateTime rdate;
          try
          {            
            // "Release Date:" is 13 characters. Adding 14 skips it plus one more character, and 10
            // characters matches the yyyy-MM-dd length. For example "Release Date: 2013-05-20"
            // yields "2013-05-20".
            int releaseDateIndex = body.InnerHtml.IndexOf("Release Date:", StringComparison.Ordinal);
            string sourceDatePartMinusTags = "NOT FOUND";
            if (releaseDateIndex > -1)
            {
              sourceDatePartMinusTags = body.InnerHtml.Substring(releaseDateIndex + 14, 10);              
            }  
            LogWriter.Debug("DEBUG Raw RDate[" + sourceDatePartMinusTags + "]");            
            // When the label is absent, "NOT FOUND" fails to parse, so the catch skips the row.
            rdate = DateTime.Parse(sourceDatePartMinusTags, CultureInfo.InvariantCulture);
            LogWriter.Debug("DEBUG RDate[" + rdate + "]");
          }
          catch (Exception ex)
          {
            // The error is logged only when the row had some content; rows with no title, artist
            // or label are skipped silently.
            if (!title.Equals("") || !artist.Equals("") || !label.Equals("")) { LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, GetName() + "Failed extracting date from string [" + body.InnerHtml + "]")); }
            continue;
          }          

          // Searches ignore the threshold. For listings, the first older row ends the page: later
          // rows are not examined, and no next-page URL is returned.
          if (!isSearch && rdate.Date < TrackReleaseDateStartThreshold.Date)
          {
            olderTrackFound = true;
            LogWriter.Debug("Older track found, stopping fetch TrackRDate[" + rdate.Date + "] FromDate[" + TrackReleaseDateStartThreshold.Date + "] Title[" + title + "]");
            break;
          }          

          string previewURL = "";
          try
          {
            if (heading.SelectSingleNode(".//a[2]") != null)
            {
              var attributes = heading.SelectSingleNode(".//a[2]").Attributes;
              // The preview URL is the second attribute of the heading's second link, again taken
              // by position.
              previewURL = attributes[1].Value;
              LogWriter.Debug("DEBUG PreviewURL[" + previewURL + "]");
            }
          }
          catch (Exception ex)
          {
            LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, GetName() + " Failed extracting preview URL"));
          }

          System.Collections.Generic.List<PriceData> ppPriceData = new System.Collections.Generic.List<PriceData>();
          try
          {
            // Each table row needs both a format cell and a price cell. A type containing "MP3"
            // and "320kbs" becomes "320 MP3", and one containing "WAV" becomes "WAV"; any other
            // format is ignored.
            HtmlNodeCollection priceRows = body.SelectNodes(".//table[@class='tracklistFileFormats']/tr");            

            if (priceRows != null)
            {
              LogWriter.Debug("Price nodes found [" + priceRows.Count + "]");
              string catNumber = "";
              // Every price of this row shares the row's data-track-id as its catalogue number.
              if (trackRow.Attributes["data-track-id"] != null)
              {
                catNumber = trackRow.Attributes["data-track-id"].Value;
              }
              foreach (var priceRow in priceRows)
              {
                var formatTypeNode = priceRow.SelectSingleNode(".//td[@class='formatType']");
                var formatPriceNode = priceRow.SelectSingleNode(".//td[@class='formatPrice']");
                
                if (formatTypeNode != null && formatPriceNode != null)
                {
                  string formatType = StringHelper.DecodeHTMLEntities(formatTypeNode.InnerText);
                  string formatPrice = StringHelper.DecodeHTMLEntities(formatPriceNode.InnerText);
                  LogWriter.Debug("RawPrice FormatType[" + formatType + "] FormatPrice[" + formatPrice + "]");

                  if (formatType.IndexOf("MP3", StringComparison.Ordinal) > -1 && formatType.IndexOf("320kbs", StringComparison.Ordinal) > -1)
                  {

                    PriceData mp3Price = ConvertRawPriceToCurrency(formatPrice);
                    mp3Price.Format = "320 MP3";                    
                    mp3Price.CatNumber = catNumber;
                    ppPriceData.Add(mp3Price);
                  }

                  if (formatType.IndexOf("WAV", StringComparison.Ordinal) > -1)
                  {
                    PriceData losslessPrice = ConvertRawPriceToCurrency(formatPrice);
                    losslessPrice.Format = "WAV";
                    losslessPrice.CatNumber = catNumber;
                    ppPriceData.Add(losslessPrice);
                  }
                }

              }
            }
            else
            {
              LogWriter.Debug("Name[" + Name + "] No prices found for track");
              // A row without a price table is dropped entirely. If an exception occurs instead,
              // the row keeps whatever prices were gathered before it.
              continue;
            }            
          }
          catch (Exception ex)
          {
            LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, GetName() + " Failed extracting price data"));
          }

          string coverURL = "";
          try
          {
            if (body.SelectSingleNode(".//a/img") != null)
            {
              var attributes = body.SelectSingleNode(".//a/img").Attributes;
              coverURL = attributes["src"].Value;
              LogWriter.Debug("DEBUG CoverURL[" + coverURL + "]");
            }
          }
          catch (Exception ex)
          {
            LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, GetName() + " Failed extracting Cover URL"));
          }

          // Prices and the more-info source are registered under this datasource's Name after the
          // row is converted to standard format.
          DLL_Track TrackItDownTrack = TrackComparisonManager.TransformRawTrackToStandardFormat(new DLL_Track(title, artist, remixer, label, genre,
            rdate, previewURL, coverURL));
          foreach (PriceData currentPPPrice in ppPriceData)
          {            
            TrackItDownTrack.AddPrice(Name, currentPPPrice);
          }
          TrackItDownTrack.AddSource(Name, moreInfoUrl);

          // Rows failing IsEnoughTrackData are only logged, so rawTracksFound counts kept tracks
          // only.
          if (IsEnoughTrackData(title, artist, ppPriceData, previewURL, moreInfoUrl))
          {
            tracks.Add(TrackItDownTrack);          
            LogWriter.Debug("EXTRACTED " + TrackItDownTrack.DumpTrackData());
            rawTracksFound++;
          }
          else
          {
            LogWriter.Warn("Insufficient extracted data, EXTRACTED " + TrackItDownTrack.DumpTrackData());
          }

        }
      }

      HtmlAgilityPack.HtmlAttributeCollection paginate;
      if (!olderTrackFound && htmlDoc.DocumentNode.SelectSingleNode(".//a[@class='next']") != null)
      {
        paginate = htmlDoc.DocumentNode.SelectSingleNode(".//a[@class='next']").Attributes;
        // Entities are decoded so that, for example, "&amp;" in the link becomes "&".
        nextURL = StringHelper.DecodeHTMLEntities(paginate["href"].Value);        
      }

      // The three-argument constructor leaves the result's older-track flag false; here an older
      // track shows only as a null next-page URL.
      return new TrackFetchResult(tracks, nextURL, rawTracksFound);
    }

    /// <summary>
    /// A "$" symbol is turned into "USD" before the symbol lookup. If the lookup returns null, the
    /// session's current currency code is used.
    /// </summary>
    protected override PriceData ConvertRawPriceToCurrency(string rawPrice)
    {
      LogWriter.Debug("Converting PriceString[" + rawPrice + "]..");      
      PriceData oExtractedPrice = StringHelper.ParsePriceDataFromString(rawPrice);
      if (oExtractedPrice.CurrencyIndicator.Equals("$"))
      {
        oExtractedPrice.CurrencyIndicator = "USD";
      }

      oExtractedPrice.CurrencyCode = CurrencyManager.GetCurrencyCodeFromSymbol(oExtractedPrice.CurrencyIndicator);
      if (oExtractedPrice.CurrencyCode == null) oExtractedPrice.CurrencyCode = GetCurrencyCode();
      LogWriter.Debug("Extracted Price[" + oExtractedPrice.Price + "] CurrencyIndicator[" + oExtractedPrice.CurrencyIndicator + "] CurrencyCode[" + oExtractedPrice.CurrencyCode + "]");
      return oExtractedPrice;
    }
  }
}
