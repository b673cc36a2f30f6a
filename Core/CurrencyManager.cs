/*
 * Keeps exchange-rate tables in memory, one per base currency, behind RatesLock, and mirrors them
 * to an XML file under the configuration folder. Setup loads that file at start.
 * RefreshExchangeRates fetches one base currency's rates, replaces its table, rewrites the file
 * through SaveRates, and reports whether any table for that base is still held.
 * ConvertPriceToCurrency can convert through any held table that lists both currencies. The
 * symbol, country and continent methods are plain lookups in static tables, with fallbacks: USD
 * for an unknown country, and a code followed by a space for an unknown symbol.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using APICommon.Common;
using log4net;

namespace Core
{
    /// <summary>
    /// Currencies: exchange rates from the vendor's API (kept on disk with the time they were
    /// refreshed), the user's country, and the country, continent and symbol tables.
    /// </summary>
    public static class CurrencyManager
    {
        private static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The base currency code is appended directly to this text, so the request names the
        /// table's base.
        /// </summary>
        private const string ExchangeRatesUrl = "http://www.vendor-site.example/api/ExchangeRates?Base=";
        private const string GeoLocationUrl = "http://www.vendor-site.example/api/GeoLocation";
        private const string ExchangeRatesFileName = "exchangerates.xml";
        private const string DefaultCurrencyCode = "USD";

        /// <summary>
        /// Guards every read and write of _rateTables, because Setup, RefreshExchangeRates and
        /// SaveRates can replace or walk the list.
        /// </summary>
        private static readonly object RatesLock = new object();
        /// <summary>
        /// Holds at most one table per base currency, because RefreshExchangeRates removes the old
        /// one before adding the new.
        /// </summary>
        private static List<ExchangeRateTable> _rateTables = new List<ExchangeRateTable>();

        /// <summary>
        /// The rates of one base currency: units of each currency per 1 of the base.
        /// </summary>
        [Serializable]
        public class ExchangeRateTable
        {
            /// <summary>
            /// Upper case when set by RefreshExchangeRates; GetTable compares against the
            /// upper-cased code.
            /// </summary>
            public string BaseCurrency { get; set; }
            public DateTime Refreshed { get; set; }
            public SerializableDictionary<string, double> Rates { get; set; }

            /// <summary>
            /// XmlSerializer needs a public parameterless constructor, and Rates starts empty so a
            /// new table never has a null dictionary.
            /// </summary>
            public ExchangeRateTable()
            {
                Rates = new SerializableDictionary<string, double>();
            }
        }

        /// <summary>
        /// Some symbols end in a space so they can sit directly before an amount, as in "kr 100".
        /// GetCurrencySymbol's fallback follows the same style.
        /// </summary>
        private static readonly Dictionary<string, string> CurrencySymbols = new Dictionary<string, string>
            {
                { "GBP", "£" }, { "USD", "$" }, { "EUR", "€" }, { "AUD", "A$" }, { "CAD", "C$" }, { "NZD", "NZ$" },
                { "JPY", "¥" }, { "CHF", "CHF " }, { "SEK", "kr " }, { "NOK", "kr " }, { "DKK", "kr " }
            };

        /// <summary>
        /// Accepts HTML entity forms and several spellings of the dollar symbols; the lookup is
        /// exact and case-sensitive on the trimmed input.
        /// </summary>
        private static readonly Dictionary<string, string> SymbolCodes = new Dictionary<string, string>
            {
                { "£", "GBP" }, { "&pound;", "GBP" }, { "$", "USD" }, { "US$", "USD" }, { "€", "EUR" }, { "&euro;", "EUR" },
                { "A$", "AUD" }, { "AU$", "AUD" }, { "C$", "CAD" }, { "CA$", "CAD" }, { "NZ$", "NZD" }, { "¥", "JPY" }
            };

        /// <summary>
        /// Its values also serve as the list of known codes in GetCurrencyCodeFromSymbol, so "MXN"
        /// is accepted even though it has no symbol entry.
        /// </summary>
        private static readonly Dictionary<string, string> CountryCurrencies = new Dictionary<string, string>
            {
                { "GB", "GBP" }, { "US", "USD" }, { "CA", "CAD" }, { "AU", "AUD" }, { "NZ", "NZD" }, { "JP", "JPY" },
                { "CH", "CHF" }, { "SE", "SEK" }, { "NO", "NOK" }, { "DK", "DKK" }, { "MX", "MXN" },
                { "IE", "EUR" }, { "DE", "EUR" }, { "FR", "EUR" }, { "ES", "EUR" }, { "IT", "EUR" }, { "NL", "EUR" },
                { "BE", "EUR" }, { "AT", "EUR" }, { "PT", "EUR" }, { "FI", "EUR" }, { "GR", "EUR" }, { "LU", "EUR" },
                { "SK", "EUR" }, { "SI", "EUR" }, { "EE", "EUR" }, { "LV", "EUR" }, { "LT", "EUR" }, { "MT", "EUR" },
                { "CY", "EUR" }, { "HR", "EUR" }
            };

        /// <summary>
        /// Euro countries are left out here; ResolveCountryCodeToContinentCode maps any country
        /// whose currency is EUR to "EU".
        /// </summary>
        private static readonly Dictionary<string, string> CountryContinents = new Dictionary<string, string>
            {
                { "US", "NA" }, { "CA", "NA" }, { "MX", "NA" }, { "AU", "OC" }, { "NZ", "OC" },
                { "JP", "AS" }, { "CN", "AS" }, { "IN", "AS" }, { "KR", "AS" }, { "SG", "AS" }, { "HK", "AS" },
                { "BR", "SA" }, { "AR", "SA" }, { "CL", "SA" }, { "CO", "SA" }, { "ZA", "AF" }, { "EG", "AF" }, { "NG", "AF" },
                { "GB", "EU" }, { "CH", "EU" }, { "SE", "EU" }, { "NO", "EU" }, { "DK", "EU" }, { "PL", "EU" }, { "CZ", "EU" },
                { "HU", "EU" }, { "RO", "EU" }, { "BG", "EU" }, { "IS", "EU" }
            };

        private static string RatesFilePath
        {
            get
            {
                // Null when no configuration folder is set; Setup and SaveRates then do nothing,
                // and rates live only in memory.
                return string.IsNullOrEmpty(ConfigurationHelper.sConfigurationPath)
                           ? null
                           : Path.Combine(ConfigurationHelper.sConfigurationPath, ExchangeRatesFileName);
            }
        }

        /// <summary>
        /// Loads the rates kept from the last refresh.
        /// </summary>
        public static void Setup()
        {
            string path = RatesFilePath;
            // A missing file leaves the current tables untouched.
            if (path == null || !File.Exists(path))
            {
                return;
            }
            try
            {
                using (var reader = new StreamReader(path, Encoding.UTF8))
                {
                    var tables = (List<ExchangeRateTable>)new XmlSerializer(typeof(List<ExchangeRateTable>)).Deserialize(reader);
                    lock (RatesLock)
                    {
                        // The whole list is replaced, so tables fetched before Setup runs are
                        // dropped.
                        _rateTables = tables ?? new List<ExchangeRateTable>();
                    }
                }
            }
            catch (Exception e)
            {
                // A file that fails to read is logged, and the tables held before the call stay in
                // use.
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed loading exchange rates [" + path + "]"));
            }
        }

        /// <summary>
        /// Fetches the rates for the currency unless they were refreshed within the last day
        /// (force fetches regardless). Returns true when rates for the currency are held.
        /// </summary>
        public static bool RefreshExchangeRates(string currencyCode, bool force)
        {
            if (string.IsNullOrEmpty(currencyCode))
            {
                return false;
            }
            // Upper-casing keeps table keys consistent, so "gbp" and "GBP" refer to the same
            // table.
            currencyCode = currencyCode.ToUpperInvariant();
            // A base never refreshed gives DateTime.MinValue plus one day, which is always past,
            // so it is fetched. A table refreshed yesterday at 09:00 is still fresh at 08:00
            // today, and the method returns without fetching.
            if (!force && ExchangeRatesLastRefreshed(currencyCode).AddDays(1) > DateTime.Now)
            {
                return true;
            }
            try
            {
                var fetcher = new ContentFetcher(ConfigurationHelper.sConfigurationPath, false, Encoding.UTF8);
                fetcher.TimeoutMilliseconds = 10000;
                var document = new XmlDocument();
                document.LoadXml(fetcher.GetContent(ExchangeRatesUrl + currencyCode));

                var table = new ExchangeRateTable { BaseCurrency = currencyCode, Refreshed = DateTime.Now };
                foreach (XmlNode rateNode in document.SelectNodes("//Rate"))
                {
                    double rate;
                    XmlAttribute currency = rateNode.Attributes["Currency"];
                    // Rates are parsed with the invariant culture, so "0.8" reads the same on any
                    // locale. A node with no Currency attribute, or with a rate that is
                    // unparsable, zero or negative, is skipped.
                    if (currency != null && double.TryParse(rateNode.InnerText.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out rate) && rate > 0)
                    {
                        table.Rates[currency.Value.ToUpperInvariant()] = rate;
                    }
                }
                // The base is set to 1 so this table can convert to and from its own base even
                // when the response leaves it out.
                table.Rates[currencyCode] = 1.0;

                lock (RatesLock)
                {
                    // Removing first keeps one table per base.
                    _rateTables.RemoveAll(t => t.BaseCurrency == currencyCode);
                    _rateTables.Add(table);
                }
                // Called after the lock is released; SaveRates takes the lock again while it
                // writes.
                SaveRates();
                LogWriter.Info("Exchange rates refreshed for [" + currencyCode + "] Rates[" + table.Rates.Count + "]");
                return true;
            }
            catch (Exception e)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed refreshing exchange rates for [" + currencyCode + "]"));
                // On failure the result depends on whether an older table for this base is still
                // held, so stale rates still count as available.
                return GetTable(currencyCode) != null;
            }
        }

        /// <summary>
        /// When the rates for the currency were last refreshed; DateTime.MinValue when never.
        /// </summary>
        public static DateTime ExchangeRatesLastRefreshed(string currencyCode)
        {
            ExchangeRateTable table = GetTable(currencyCode);
            return (table == null) ? DateTime.MinValue : table.Refreshed;
        }

        /// <summary>
        /// Converts through any held table that has both currencies. The price is returned unchanged
        /// when no rate is known.
        /// </summary>
        public static double ConvertPriceToCurrency(double price, string fromCurrencyCode, string toCurrencyCode)
        {
            if (string.IsNullOrEmpty(fromCurrencyCode) || string.IsNullOrEmpty(toCurrencyCode))
            {
                return price;
            }
            string from = fromCurrencyCode.ToUpperInvariant();
            string to = toCurrencyCode.ToUpperInvariant();
            if (from == to)
            {
                return price;
            }
            lock (RatesLock)
            {
                // OrderByDescending puts true first, so tables based on either currency are tried
                // before the others. Since the sort is stable, the remaining tables keep their
                // list order.
                foreach (ExchangeRateTable table in _rateTables.OrderByDescending(t => t.BaseCurrency == to || t.BaseCurrency == from))
                {
                    double fromRate, toRate;
                    // Checking fromRate > 0 avoids dividing by zero when a table read from disk
                    // holds a zero rate.
                    if (table.Rates.TryGetValue(from, out fromRate) && table.Rates.TryGetValue(to, out toRate) && fromRate > 0)
                    {
                        // Both rates are per one unit of the base. With a USD table of GBP 0.8 and
                        // EUR 0.9, 10 GBP gives 10 / 0.8 * 0.9 = 11.25 EUR.
                        return price / fromRate * toRate;
                    }
                }
            }
            LogWriter.Warn("No exchange rate from [" + from + "] to [" + to + "]");
            return price;
        }

        public static string GetCurrencySymbol(string currencyCode)
        {
            string symbol;
            if (!string.IsNullOrEmpty(currencyCode) && CurrencySymbols.TryGetValue(currencyCode.ToUpperInvariant(), out symbol))
            {
                return symbol;
            }
            // An unknown code returns the code plus a space, for example "MXN "; null returns a
            // single space.
            return (currencyCode ?? "") + " ";
        }

        /// <summary>
        /// "£" gives "GBP"; a known currency code gives itself; null when unknown.
        /// </summary>
        public static string GetCurrencyCodeFromSymbol(string currencySymbol)
        {
            if (string.IsNullOrEmpty(currencySymbol))
            {
                return null;
            }
            string symbol = currencySymbol.Trim();
            string code;
            if (SymbolCodes.TryGetValue(symbol, out code))
            {
                return code;
            }
            // Case is ignored for codes only after the symbol lookup fails. "usd" gives "USD",
            // while "kr" gives null because "KR" is not a known code.
            string upper = symbol.ToUpperInvariant();
            if (CurrencySymbols.ContainsKey(upper) || CountryCurrencies.ContainsValue(upper))
            {
                return upper;
            }
            return null;
        }

        /// <summary>
        /// The user's country code as the vendor's API sees it, or null when it cannot be found.
        /// </summary>
        public static string ResolveGeoLocation()
        {
            try
            {
                var fetcher = new ContentFetcher(ConfigurationHelper.sConfigurationPath, false, Encoding.UTF8);
                fetcher.TimeoutMilliseconds = 10000;
                var document = new XmlDocument();
                document.LoadXml(fetcher.GetContent(GeoLocationUrl));
                // Any error, a missing CountryCode node or blank text all give null.
                XmlNode countryNode = document.SelectSingleNode("//CountryCode");
                if (countryNode != null && !string.IsNullOrEmpty(countryNode.InnerText.Trim()))
                {
                    return countryNode.InnerText.Trim().ToUpperInvariant();
                }
            }
            catch (Exception e)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed resolving geo location"));
            }
            return null;
        }

        /// <summary>
        /// The currency of the country; USD for an unknown or missing country, never null.
        /// </summary>
        public static string ResolveGeoLocationToCurrency(string countryCode)
        {
            string currency;
            if (!string.IsNullOrEmpty(countryCode) && CountryCurrencies.TryGetValue(countryCode.ToUpperInvariant(), out currency))
            {
                return currency;
            }
            return DefaultCurrencyCode;
        }

        /// <summary>
        /// "EU", "NA", "SA", "OC", "AS" or "AF"; null for an unknown or missing country.
        /// </summary>
        public static string ResolveCountryCodeToContinentCode(string countryCode)
        {
            if (string.IsNullOrEmpty(countryCode))
            {
                return null;
            }
            string code = countryCode.ToUpperInvariant();
            string continent;
            if (CountryContinents.TryGetValue(code, out continent))
            {
                return continent;
            }
            string currency;
            if (CountryCurrencies.TryGetValue(code, out currency) && currency == "EUR")
            {
                return "EU";
            }
            return null;
        }

        private static ExchangeRateTable GetTable(string currencyCode)
        {
            if (string.IsNullOrEmpty(currencyCode))
            {
                return null;
            }
            lock (RatesLock)
            {
                // Tables read from disk are matched as stored, so only upper-case bases are found.
                return _rateTables.FirstOrDefault(t => t.BaseCurrency == currencyCode.ToUpperInvariant());
            }
        }

        private static void SaveRates()
        {
            string path = RatesFilePath;
            if (path == null)
            {
                return;
            }
            try
            {
                // The lock is held for the whole write, so the list cannot change while it is
                // serialized, and the file is always overwritten with every table.
                lock (RatesLock)
                {
                    using (var writer = new StreamWriter(path, false, Encoding.UTF8))
                    {
                        new XmlSerializer(typeof(List<ExchangeRateTable>)).Serialize(writer, _rateTables);
                    }
                }
            }
            catch (Exception e)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed saving exchange rates [" + path + "]"));
            }
        }
    }
}
