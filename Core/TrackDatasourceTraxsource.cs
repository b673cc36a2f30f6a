/*
 * Turns the store site's track-listing HTML and search responses into DLL_Track objects with
 * prices, source links, preview and cover URLs, and builds the cart, search and "find it on" URLs
 * for that site. The constructor sets the genre ids, URL templates with __TOKEN__ placeholders,
 * and the currency and lossless pricing settings the other methods read.
 * ExtractTrackDataFromResponse reads one page of table rows into tracks and works out the next
 * page URL. For each track it stores a needs-resolving playlist link and a "trackId/titleId"
 * CatNumber. ResolveExtendedTrackData later turns that link into real preview and cover URLs, and
 * GetAddTrackToCartURL splits the CatNumber back into the cart URL.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web;
using System.Xml;
using APICommon.Common;
using HtmlAgilityPack;
using log4net;

namespace Core
{
	public class TrackDatasourceTraxsource : TrackDatasource
	{
		public TrackDatasourceTraxsource()
		{
			// The numeric values are the ids the listing URLs carry after "gf=";
			// GetGenreNameFromValueContainedInString maps such a URL back to the display name, so
			// each id must stay unique.
			Genres = new Dictionary<string, string>
			         	{
			         	    {"Accapella", "7"},
			         	    {"Afro / Latin / Brazilian", "23"},
			         	    {"Beats", "9"},
			         	    {"Broken Beat / Nu-Jazz", "2"},
			         	    {"Classic House", "12"},
			         	    {"Deep House", "13"},
			         	    {"DJ Tools", "8"},
			         	    {"Efx", "10"},
			         	    {"Electro House", "11"},
			         	    {"Electronica", "5"},
			         	    {"House", "4"},
			         	    {"Jackin House", "15"},
			         	    {"Leftfield", "14"},
			         	    {"Lounge / Chill Out", "1"},
			         	    {"Minimal", "16"},
			         	    {"Nu Disco / Indie Dance", "17"},
			         	    {"Progressive House", "19"},
			         	    {"R&B / Hip Hop", "6"},
			         	    {"Soul / Funk / Disco", "3"},
			         	    {"Soulful House", "24"},
			         	    {"Sounds, Samples & Loops", "21"},
			         	    {"Tech House", "18"},
			         	    {"Techno", "20"}
			         	};

			//Most Recent Tracks
			BaseDatasourceURLs.Add(
				"http://www.traxsource.com/just-added?cn=tracks&ipp=100&ob=r_date&gf=__GenreString__"
			);
			// BuildFindItOnURL rewrites URLs built from this template by removing "&rpc=1" and the
			// "/scripts/search.php?" path, so the two must change together.
			BaseSearchURL =
				"http://www.traxsource.com/scripts/search.php?term=__LOOSETERM__&rpc=1";
			IgnoreGenreWhenSearching = false;
			BaseDatasourceDomain =
				"http://www.traxsource.com";
			SetNameLabelAndDescription(
				"TraxSource",
				"Traxsource",
				"Tracks from Traxsource.com");
			UseDifferentURLsPerGenre = true;
			FollowRequiredForExtraData = true;
			ContentFetcher.SetUserAgent(ApplicationLogic.UserAgentString);

			DateFormat = "";
			TaxRate = 0;
			// Used through AddLosslessWeighting to derive the WAV price from the 320 MP3 price in
			// ExtractTrackDataFromResponse.
			LosslessWeighting = 0.75;
			LosslessChargeType = LosslessChargeType.PERCENT;
			CurrencyNeedsSettingOnSession = false;
			CurrencyDefinitionType = CurrencyDefinitionTypes.FIXED_ALWAYS;
			FixedCurrencyCode = "USD";

			//Add To Cart/Shopping Cart Variables
			CartRequiresLogin = true;
			CartLoggedInString = "class=\"user-dropdown\"";
			CartLoginURL = "http://traxsource.com";
			ViewCartURL = "http://traxsource.com/cart";
			// __CATNO__ and __TITLEID__ are filled from a price's CatNumber by
			// GetAddTrackToCartURL, and __FORMAT__ by ReplaceFormatToken.
			AddToCartURL = "http://traxsource.com/scripts/shopcart.php?act=sc_add&title_id=__TITLEID__&track_id=__CATNO__&bitrate=__FORMAT__";
		}

		//http://www.traxsource.com/scripts/search.php?term=MOBY%20-%20Feeling%20So%20Real&rpc=1
		//http://www.traxsource.com/track/1648099
		
		internal override string ReplaceFormatToken(string url, bool lossless)
		{
			// Lossless selects bitrate 2 and anything else 1, so a URL ending "bitrate=__FORMAT__"
			// becomes "bitrate=2" for WAV and "bitrate=1" for MP3.
			return url.Replace("__FORMAT__", (lossless ? "2" : "1"));
		}

		/// <summary>
		/// Builds the add-to-cart URL from the CatNumber that ExtractTrackDataFromResponse stores
		/// as "trackId/titleId". For example, "1648099/123" gives track_id=1648099 and
		/// title_id=123. Returns null when the track has no price from this source, its CatNumber
		/// is empty, or it has no slash.
		/// </summary>
		internal override string GetAddTrackToCartURL(DLL_Track track, bool lossless)
		{
			DLL_TrackPrice sourcePrice = null;
			foreach (DLL_TrackPrice trackPrice in track.Prices)
			{
				// The loop does not break, so when several prices come from this source, the last
				// one wins.
				if (trackPrice.Source.Equals(Name))
				{
					sourcePrice = trackPrice;
				}
			}
			if (sourcePrice != null && !String.IsNullOrEmpty(sourcePrice.CatNumber))
			{
				var parts = sourcePrice.CatNumber.Split('/');
				if (parts.Length >= 2)
				{
					var url = AddToCartURL.Replace("__CATNO__", parts[0]);
					url = url.Replace("__TITLEID__", parts[1]);
					url = ReplaceFormatToken(url, lossless);
					return AddAffiliateTag(url);
				}
			}
			return null;
		}

		internal override string GetGenreNameFromValueContainedInString(string stringToInspect)
		{
			foreach (KeyValuePair<string,string> kvp in GetAllGenres())
			{
				// Value is like "gf=1"; the "&" after it keeps "gf=1" from matching "gf=16".
				if ((stringToInspect.ToLower() + "&").IndexOf("gf="+kvp.Value.ToLower()+"&", StringComparison.Ordinal) > -1)
				{
					// The first genre whose id matches is returned; null means no known id was
					// found in the string.
					return kvp.Key;
				}
			}
			return null;
		}

		public override string BuildTrackSearchURL(
			SearchCriteria searchCriteria, int page)
		{
			return base.BuildTrackSearchURL(searchCriteria, page);
		}

		/// <summary>
		/// Counts datasource endpoints only when at least one genre is unsuppressed; with none,
		/// there is nothing to fetch.
		/// </summary>
		public override int GetTotalDataChunks()
		{
			var genreCount = GetUnsupressedGenres().Count;
			if (genreCount > 0)
			{
				return DatasourceEndpoints.Length;
			}
			return 0;
		}

		public override bool ChunksToFetch()
		{
            TrackDatasource.LogWriter.Debug("ChunkCursor["+this.ChunkCursor+"] TotalChunks["+GetTotalDataChunks()+"] GenreHasMore["+GenreHasMore()+"]");
			// Fetching continues while endpoints remain or the current genre still reports more
			// pages.
			if (ChunkCursor < GetTotalDataChunks() || GenreHasMore()) return true;
			return false;
		}

		/// <summary>
		/// Looks up the real playlist URL for the track's stored preview reference, fetches it as
		/// XML and reads the text of the first data element. From that text it pulls the "mp3:" and
		/// "image:" values into PreviewURL and CoverURL. It returns true only when both were found;
		/// a missing resolve URL, a bad URL shape, empty data or a ContentFetchException all give
		/// false.
		/// </summary>
		public override bool ResolveExtendedTrackData(
			DLL_Track oTrackToResolve)
		{
			try
			{
				ContentFetcher.SetWarnOnConnectError(false);
				var oResolveUrl = DatasourceManager.GetResolveUrl(
					oTrackToResolve.GetPreviewURL());
				if (oResolveUrl != null)
				{
					var urlSplit = oResolveUrl.Split('?');
					// Only a resolve URL with exactly one '?' is fetched; any other shape is
					// logged and gives false.
					if (urlSplit.Length == 2)
					{
						// Get the playlist XML data from Traxsource.com
						var oTraxResponseData = ContentFetcher.GetContent(oResolveUrl);

						var oTraxResponseXML = new XmlDocument();
						try
						{
							// On a parse failure the document stays empty, so the data lookup
							// below finds nothing and the method returns false.
							oTraxResponseXML.LoadXml(oTraxResponseData);
						}
						catch (Exception x)
						{
							LogWriter.Error(ErrorHandler.ExtractExceptionInfo(x, "Failed parsing XML while resolving extended track data [" + oTraxResponseData+"]"));
						}

						string playlistData = null;
						try
						{
							var dataSection =
								oTraxResponseXML.SelectSingleNode(".//data");
							if (dataSection != null)
							{
								playlistData = dataSection.InnerText;
							}
						}
						catch (Exception xx)
						{
							LogWriter.Error(ErrorHandler.ExtractExceptionInfo(xx, "Failed parsing JSON out of XML"));
						}

						if (playlistData != null && !playlistData.Equals(""))
						{
							playlistData = playlistData.Trim();
							// Drops the first and last characters of the trimmed data, the
							// delimiters around the fields, before the field searches run.
							playlistData = playlistData.Substring(1, playlistData.Length - 2);
							var mp3Pos = playlistData.IndexOf("mp3:", StringComparison.Ordinal);
							// Skips the six characters after the match, the four of "mp3:" plus
							// two more, so the URL starts right after them. If "mp3:" is absent,
							// the value is empty.
							var mp3sFromThisPos = (mp3Pos > -1) ? playlistData.Substring(mp3Pos + 6, playlistData.Length - (mp3Pos + 6)) : "";
							int quotePos = mp3sFromThisPos.IndexOf("\"", StringComparison.Ordinal);
							// Cuts at the next double quote. If there is no quote, the value is
							// empty.
							mp3sFromThisPos = (quotePos > -1) ? mp3sFromThisPos.Substring(0, quotePos) : "";
							if (!mp3sFromThisPos.Equals(""))
							{
								oTrackToResolve.PreviewURL = mp3sFromThisPos;
							}
							var imagePos = playlistData.IndexOf("image:", StringComparison.Ordinal);
							// Skips the eight characters after the match, the six of "image:" plus
							// two more, the same layout as the mp3 field, and is empty the same way.
							var imagesFromThisPos = (imagePos > -1) ? playlistData.Substring(imagePos + 8, playlistData.Length - (imagePos + 8)) : "";
							quotePos = imagesFromThisPos.IndexOf("\"", StringComparison.Ordinal);
							imagesFromThisPos = (quotePos > -1) ? imagesFromThisPos.Substring(0, quotePos) : "";
							if (!imagesFromThisPos.Equals(""))
							{
								oTrackToResolve.CoverURL = imagesFromThisPos;
							}
							// Each URL that was found has already been stored, but the result is
							// true only when both were found.
							return (!imagesFromThisPos.Equals("") && !mp3sFromThisPos.Equals(""));
						}
					}
					else
					{
						LogWriter.Error("Failed extracting the appropriate parts from the resolution URL [" + GetName() + "][" + oResolveUrl + "]");
					}
					return false;
				}
				return false;
			}
			catch (ContentFetchException cfex)
			{
				LogWriter.Error("[" + GetName() + "] " + ErrorHandler.ExtractExceptionInfo(cfex));
				return false;
			}
		}

		/// <summary>
		/// Downloads the cover from the current CoverURL first. Only if that succeeds does it fetch
		/// this source's track page and look for link rel="image_src" entries under the site's
		/// static images path. Each such link replaces CoverURL and is downloaded again. The
		/// returned path is always the one from the first download.
		/// </summary>
		public override string DownloadTrackCoverArt(DLL_Track track,
			string targetPath)
		{
			string savedPath = ContentFetcher.DownloadCoverArtFromURL(track.CoverURL,
			                                                     targetPath);
			if (savedPath != null)
			{
				string moreInfoLink = "";
				foreach (DLL_TrackSource ts in track.Sources)
				{
					// No break, so the last source entry from this datasource supplies the page
					// link.
					if (ts.Source.Equals(Name))
					{
						moreInfoLink = ts.URL;
					}
				}
				if (!moreInfoLink.Equals(""))
				{
					string moreInfoContent = ContentFetcher.GetContent(moreInfoLink);

					var relatedDoc = new HtmlDocument();
					relatedDoc.LoadHtml(moreInfoContent);
					LogWriter.Debug("Got more info content");

					var imageSRCLinks = relatedDoc.DocumentNode.SelectNodes(".//link[@rel='image_src']");
					if (imageSRCLinks != null)
					{
						LogWriter.Debug("image_src links found [" + imageSRCLinks.Count + "]");
						foreach (HtmlNode imageSrcLink in imageSRCLinks)
						{
							var coverUrl = imageSrcLink.Attributes["href"].Value;
							if (coverUrl != null && coverUrl.StartsWith("http://static.traxsource.com/files/images"))
							{
								track.CoverURL = coverUrl;
								ContentFetcher.DownloadCoverArtFromURL(track.CoverURL,
								                                       targetPath);
							}
						}
					}
				}
			}

			return savedPath;
		}

		/// <summary>
		/// Turns the machine search URL into the browser search page. For example,
		/// ".../scripts/search.php?term=X&amp;rpc=1" becomes ".../search?term=X".
		/// </summary>
		public override string BuildFindItOnURL(DLL_Track trackToFind)
		{
			var url = BuildTrackSearchURL(trackToFind, 1);
			url = url.Replace("&rpc=1", "");
			return
				url.Replace("http://www.traxsource.com/scripts/search.php?", "http://www.traxsource.com/search?");
		}

		/// <summary>
		/// Reads each data-trid row of the ttl-trklist table by cell position. It skips rows that
		/// are album-only, have an inactive genre or have no track id. Outside search, it stops at
		/// the first row released before TrackReleaseDateStartThreshold. Rows that pass
		/// IsEnoughTrackData become tracks, and the page-nums block and the page query value decide
		/// the next page URL.
		/// </summary>
		public override TrackFetchResult ExtractTrackDataFromResponse(string sourceUrl,
			string oResponseData, bool ignoreGenre, bool isSearch)
		{
			// New HTML Document
			var doc = new HtmlDocument();
			// Load our webpage (for some reason, when loading HTML directly, the
			// page is only half parsed)
			doc.LoadHtml(oResponseData);

			LogWriter.Debug("HTML loaded");

			var trackList = new List<DLL_Track>();

			bool olderTrackFound = false;
			int trackCount = 0;

			var trackTable = doc.DocumentNode.SelectSingleNode(".//table[@class='ttl-trklist']");
			if (trackTable != null)
			{
				// Select the main table containing the search result links
				HtmlNodeCollection rows = null;
				try
				{
					// When no row matches, HtmlAgilityPack's SelectNodes gives null, so the Count
					// access throws. The catch then leaves rows null, the error is logged, and no
					// tracks come from the page.
					rows = trackTable.SelectNodes("./tr[@data-trid]");
					LogWriter.Debug("Got [" + rows.Count + "] track rows");
				}
				catch (Exception x)
				{
					rows = null;
					LogWriter.Error("[TraxSource] " + ErrorHandler.ExtractExceptionInfo(x));
				}
				if (rows != null)
				{
					foreach (var row in rows)
					{
						// A pending stop ends the row loop early; the tracks gathered so far are
						// still returned, and paging is still worked out.
						if (BackgroundJobManager.StopIsPending())
						{
							break;
						}

						var cells = row.SelectNodes("./td");
						// yes this will match everything
						if (cells != null)
						{
							// 0 this will be the art
							// 1 will be the title
							// 2 will be artist
							// 3 will be label
							// 4 will be genre
							// 5 will be release date
							// 6 will be dl count
							// 7 will be prices
							// 8 will be purchase

							//STORE EACH CELL INFO HTML SO WE CAN INSPECT
							if (LogWriter.IsDebugEnabled)
							{
								for (int z = 0; z < cells.Count; z++)
								{
									LogWriter.Debug("     INFO CELL[" + z + "][" + cells[z].InnerHtml + "]");
								}
							}

							//View More Info & Track Title if available
							string sSourceURL = "";
							string sTitle = "";
							// Title and source link both come from the first anchor in the title
							// cell.
							if (cells[1].SelectSingleNode("a") != null)
							{
								sTitle = StringHelper.DecodeHTMLEntities(cells[1].SelectSingleNode("a").InnerText).Trim();
								LogWriter.Debug("DEBUG Title[" + sTitle + "]");
							}
							if (cells[1].SelectSingleNode("a") != null)
							{
								var atts = cells[1].SelectSingleNode("a").Attributes;
								sSourceURL = EnsureURLIsComplete(atts["href"].Value);
								LogWriter.Debug("DEBUG MoreInfo[" + sSourceURL + "]");
							}

							//Artist and Label
							string sArtist = "";
							if (cells[2].SelectSingleNode("a") != null)
							{
								sArtist = StringHelper.DecodeHTMLEntities(cells[2].SelectSingleNode("a").InnerText).Trim();
								LogWriter.Debug("DEBUG Artist[" + sArtist + "]");
							}
							string sLabel = "";
							if (cells[3].SelectSingleNode("a") != null)
							{
								sLabel = StringHelper.DecodeHTMLEntities(cells[3].SelectSingleNode("a").InnerText).Trim();
								LogWriter.Debug("DEBUG Label[" + sLabel + "]");
							}

							//Release Date
							DateTime oRDate;
							// "." selects the cell itself, so the else branch runs only if that
							// lookup gives null. An unparseable date makes DateTime.Parse throw
							// out of the method, since no catch surrounds it.
							if (cells[5].SelectSingleNode(".") != null)
							{
								var sRDate = cells[5].SelectSingleNode(".").InnerText;
								oRDate = DateTime.Parse(sRDate, CultureInfo.InvariantCulture);
								LogWriter.Debug("DEBUG RDate[" + oRDate + "]");
							}
							else
							{
								LogWriter.Debug("Jumping to next");
								continue;
							}

							// If we want to take just the records since our last visit,
							// we can check the rdate against the last visit datetime
							// before we spend time fetching album art etc
							if (!isSearch && oRDate.Date < TrackReleaseDateStartThreshold.Date)
							{
								olderTrackFound = true;
								LogWriter.Debug("Older track found, stopping fetch TrackRDate[" + oRDate.Date + "] FromDate[" + TrackReleaseDateStartThreshold.Date + "] Artist[" + sArtist + "]");
								break;
							}

							LogWriter.Debug("Extracting CoverURL");
							string sCoverURL = "";
							if (cells[0].SelectSingleNode("div/img") != null)
							{
								var sImgUrl = cells[0].SelectSingleNode("div/img").Attributes["src"].Value;
								// Turns the thumbnail into the full image link. For example,
								// ".../scripts/image.php/44x44/abc.jpg" becomes
								// ".../files/images/abc_large.jpg"; every ".jpg" in the string is
								// replaced.
								sCoverURL = sImgUrl.Replace(
									"http://static.traxsource.com/scripts/image.php/44x44/",
									"http://static.traxsource.com/files/images/");
								sCoverURL = sCoverURL.Replace(".jpg", "_large.jpg");
							}

							LogWriter.Debug("DEBUG CoverURL[" + sCoverURL + "]");

							string sMixname = "";
							try
							{
								if (cells[1].SelectSingleNode("span") != null)
								{
									var sRawMixName = StringHelper.DecodeHTMLEntities(cells[1].SelectSingleNode("span").InnerHtml);
									LogWriter.Debug("DEBUG RawMixName[" + sRawMixName + "]");

									// Keeps the span's HTML up to its first nested span, so
									// "Extended Mix<span ...>" gives "Extended Mix".
									var positionOfFirstSpan = sRawMixName.IndexOf("<span", StringComparison.Ordinal);
									sMixname = positionOfFirstSpan > -1
									           	? sRawMixName.Substring(0, positionOfFirstSpan).Trim()
									           	: sRawMixName;
									LogWriter.Debug("DEBUG MixName[" + sMixname + "]");
								}
							}
							catch (Exception x)
							{
								LogWriter.Error(ErrorHandler.ExtractExceptionInfo(x, GetName() + "Failed extracting mix name"));
							}

							// check if it's a track with name included ie a Various Artists release
							if (sMixname.Contains(" - "))
							{
								// Only an exact two-way split on '-' is used. "Artist - Dub Mix"
								// sets artist "Artist" and mix "Dub Mix", while a mix name holding
								// another hyphen splits into three parts and is left unchanged.
								var titleBits = sMixname.Split('-');
								if (titleBits.Length == 2)
								{
									sArtist = titleBits[0].Trim();
									sMixname = titleBits[1].Trim();
									LogWriter.Debug("DEBUG Artist[" + sArtist +
									         "] extracted from track title as artist was listed as Various Artists");
								}
							}

							String sTrackTitle = null;
							try
							{
								// A mix name that already has "(" is used as the whole title.
								// Otherwise title "Feel" with mix "Original Mix" gives "Feel
								// (Original Mix)", and an empty mix leaves "Feel".
								if (sMixname.Contains("("))
								{
									sTrackTitle = sMixname;
								}
								else if (sMixname.Length > 0)
								{
									sTrackTitle = sTitle + " (" + sMixname + ")";
								}
								else
								{
									sTrackTitle = sTitle;
								}
								LogWriter.Debug("DEBUG TrackTitle[" + sTrackTitle + "]");
							}
							catch (Exception x)
							{
								LogWriter.Error(ErrorHandler.ExtractExceptionInfo(x, GetName() + "Failed building track title"));
							}

							var genresActive = new List<String>();
							//Genre
							String sTrackGenre = null;
							try
							{
								if (cells[4].SelectSingleNode("div/a") != null)
								{
									sTrackGenre = StringHelper.DecodeHTMLEntities(
										cells[4].SelectSingleNode("div/a").InnerText);
									LogWriter.Debug("DEBUG RawGenre[" + sTrackGenre + "]");
									// Check if genre is on the active list
									foreach (var genre in ActiveGenres)
									{
										// The match is exact and case-sensitive against each
										// active genre name.
										if (sTrackGenre.Equals(genre))
										{
											genresActive.Add(sTrackGenre);
										}
									}

									// In a search, a row whose genre is not active is still kept
									// under its own genre name.
									if (isSearch && genresActive.Count == 0)
									{
										// although we have NOT MATCHED on the active genres,
										// given this is a search, we should not discard this rule
										// so just add it as is
										genresActive.Add(sTrackGenre);
									}

									// Counts every row with a genre link, including rows later
									// skipped as album-only, missing an id or lacking data.
									trackCount++;

								}
							}
							catch (Exception x)
							{
								LogWriter.Error(ErrorHandler.ExtractExceptionInfo(x, GetName() + "Failed extracting genres"));
							}

							if (genresActive.Count > 0)
							{
								string sMoreInfoTrackId = null;
								try
								{
									if (cells[7].SelectSingleNode("a") != null)
									{
										var atts = cells[7].SelectSingleNode("a").Attributes;

										//Check if it is an album only
										var classAtt = atts["class"];
										if (classAtt != null && classAtt.Value.Equals("alb-only"))
										{
											LogWriter.Debug("Name[" + Name + "] Album only so skipping");
											// Album-only rows are dropped before any track id,
											// preview or price is built.
											continue;
										}

										var dataCartAtt = atts["data-cart"].Value;
										// Starts 10 characters past the match, the length of
										// "track_id: ", and then cuts at the position
										// Utils.GetPositionOfFirstNonDigit gives. For example,
										// "track_id: 1648099, ..." yields "1648099".
										int i1 = dataCartAtt.IndexOf("track_id: ", StringComparison.Ordinal) + 10;
										sMoreInfoTrackId = dataCartAtt.Substring(i1);
										int positionOfFirstNonDigit = Utils.GetPositionOfFirstNonDigit(sMoreInfoTrackId);
										sMoreInfoTrackId = sMoreInfoTrackId.Substring(0, positionOfFirstNonDigit);

										LogWriter.Debug("TrackNumber[" + sMoreInfoTrackId + "]");
									}
								}
								catch (Exception x)
								{
									LogWriter.Error(ErrorHandler.ExtractExceptionInfo(x, GetName() + "Failed extracting track number"));
								}

								if (StringHelper.StringNotEmpty(sMoreInfoTrackId))
								{
									// previews are now resolved separately, we only keep a reference to the
									// raw URL so we can resolve it later
									var sPreviewUrl =
										DatasourceManager.FormatUrlAsNeedsResolving(
											"http://www.traxsource.com/scripts/playlist.php?tracks=" + sMoreInfoTrackId, GetName());
									LogWriter.Debug("DEBUG PreviewURL[" + sPreviewUrl + "]");

									var oTrackPriceList = new List<PriceData>();
									try
									{
										var skuString = "";
										if (cells[7].SelectSingleNode("a") != null)
										{
											var atts = cells[7].SelectSingleNode("a").Attributes;
											if (atts != null && atts["data-cart"] != null)
											{
												var dataCart = atts["data-cart"].Value;
												// Builds the "trackId/titleId" CatNumber that
												// GetAddTrackToCartURL splits. "track_id: 1648099,
												// title_id: '123'," gives "1648099/123", with quotes
												// and spaces trimmed only from the title id. With no
												// comma after track_id, the id runs to the last
												// character but one.
												var i1 = dataCart.IndexOf("track_id: ", StringComparison.Ordinal) + 10;
												var i2 = dataCart.IndexOf(",", i1, StringComparison.Ordinal);
												if (i2 == -1)
												{
													i2 = dataCart.Length - 1;
												}
												var trackId = dataCart.Substring(i1, i2 - i1);
												i1 = dataCart.IndexOf("title_id: ", StringComparison.Ordinal) + 10;
												i2 = dataCart.IndexOf(",", i1, StringComparison.Ordinal);
												// A title_id with no comma after it makes Substring
												// throw. The catch below then leaves the price list
												// empty, because no price has been added yet.
												var titleId = dataCart.Substring(i1, i2 - i1).Trim('\'', ' ');
												skuString = trackId + "/" + titleId;
											}
										}

										// Track price
										LogWriter.Debug("DEBUG Extracting Price");
										LogWriter.Debug("DEBUG With XPath[a/span[@class='price']]");
										if (cells[7].SelectSingleNode("a/span[@class='price']") != null)
										{
											LogWriter.Debug("DEBUG Almost Extracting Price");
											var sTrackPrice =
												cells[7].SelectSingleNode("a/span[@class='price']").InnerText;
											LogWriter.Debug("DEBUG RawPrice[" + sTrackPrice + "]");
											// Each row gives two prices with the same CatNumber:
											// the listed 320 MP3 price, and a WAV price derived
											// through AddLosslessWeighting.
											var rawPrice = ConvertRawPriceToCurrency(sTrackPrice);
											rawPrice.Format = "320 MP3";
											rawPrice.CatNumber = skuString;
											oTrackPriceList.Add(rawPrice);

											var losslessRawPrice =
												new PriceData(rawPrice);
											losslessRawPrice.Format = "WAV";
											losslessRawPrice.Price = AddLosslessWeighting(rawPrice.Price, rawPrice.CurrencyCode);
											oTrackPriceList.Add(losslessRawPrice);
										}
									}
									catch (Exception x)
									{
										LogWriter.Error(ErrorHandler.ExtractExceptionInfo(x, GetName() + "Failed extracting price"));
									}

									// Prices and the source link are added under this datasource's
									// Name, which is what GetAddTrackToCartURL and
									// DownloadTrackCoverArt later match on.
									var track = TrackComparisonManager.TransformRawTrackToStandardFormat(new DLL_Track(
										sTrackTitle, sArtist, "", sLabel,
											genresActive.ToArray(),
										oRDate, sPreviewUrl, sCoverURL));
									foreach (var priceData in oTrackPriceList)
									{
										track.AddPrice(Name, priceData);
									}
									track.AddSource(Name, sSourceURL);

									// Rows that fail IsEnoughTrackData are logged and dropped, but
									// they still count in trackCount.
									if (IsEnoughTrackData(sTrackTitle, sArtist, oTrackPriceList, sPreviewUrl, sSourceURL))
									{
										trackList.Add(track);
										LogWriter.Debug("EXTRACTED " + track.DumpTrackData());
									}
									else
									{
										LogWriter.Warn("Insufficient extracted data, " + track.DumpTrackData());
									}
								}
								else
								{
									LogWriter.Debug("Failed to extract track number");
								}
							}
							else
							{
								LogWriter.Debug("Abandoned extraction as this genre [" + sTrackGenre + "] is not active");
							}
						}
						else
						{
							LogWriter.Debug("Missing Info Cells or basic track data");
						}
					}
				}
			}

			//Determine if there are any further pages to fetch...
			var hasPages = doc.DocumentNode.SelectSingleNode(".//div[@class='page-nums']") != null;

			String nextPage = null;
            LogWriter.Debug("More pages? OlderTrackFound[" + olderTrackFound + "] PageNumbersExist[" + hasPages + "]");
			// A next page is built only when the page shows page numbers and no older track
			// stopped the scan.
			if (!olderTrackFound && hasPages)
			{
				// The current page comes from the source URL's "page" value and defaults to 1 when
				// it is absent or not a number.
				var qsNameVals = StringHelper.GetNameValuePairsFromQueryStringPartOfUrl(sourceUrl);
				int pageNo = 1;
				int parsedPageNo;
				if (qsNameVals.Get("page") != null && Int32.TryParse(qsNameVals.Get("page"), out parsedPageNo))
				{
					pageNo = parsedPageNo;
				}

				// A value of 0 means no page limit. Otherwise pages keep being fetched up to
				// MaxPagesToFetchOnGetLatest.
				if (MaxPagesToFetchOnGetLatest == 0 || pageNo < MaxPagesToFetchOnGetLatest)
				{
					LogWriter.Debug("Building next page link, current page [" + pageNo + "]");
					pageNo++;
					try
					{
						// http://www.traxsource.com/genre/6?page=2
						var sourceUri = new Uri(sourceUrl);
						qsNameVals.Set("page", pageNo.ToString(CultureInfo.InvariantCulture));
						// Rebuilds scheme, host and path, then adds the original query with only
						// "page" changed, so "...just-added?cn=tracks&...&page=2" becomes
						// "...&page=3".
						nextPage = String.Format("{0}{1}{2}{3}", sourceUri.Scheme, Uri.SchemeDelimiter,
																 sourceUri.Authority, sourceUri.AbsolutePath) + "?" + StringHelper.GetQueryStringFromNameValuePairs(qsNameVals);

						LogWriter.Debug("Next page link [" + nextPage + "]");

						if (nextPage != null)
						{
							LogWriter.Debug("Next[" + nextPage + "]");
						}
						else
						{
							LogWriter.Debug("No next link found");
						}
					}
					catch (Exception x)
					{
						LogWriter.Error(ErrorHandler.ExtractExceptionInfo(x, GetName() + "Failed build next page link"));
					}
				}
				else
				{
					LogWriter.Warn(String.Format("Max GetLatestPages threshold[{0}] reached, current page [{1}]",
					                               MaxPagesToFetchOnGetLatest, pageNo));
				}

			}

			// nextPage stays null when paging stopped or the link could not be built, which tells
			// the caller this genre has no more pages.
			return new TrackFetchResult(trackList, nextPage, trackCount);
		}
	}
}
