using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Core
{
    /// <summary>
    /// A URL split into its base (everything before '?'), its query parameters in their original
    /// order, and its fragment. Relative URLs are accepted; parameter text is kept as written.
    /// </summary>
    public class URLStructure
    {
        private readonly string _baseUrl;
        private readonly string _fragment;
        private readonly List<KeyValuePair<string, string>> _parameters = new List<KeyValuePair<string, string>>();

        public URLStructure(string url)
        {
            string rest = url ?? "";

            int hash = rest.IndexOf('#');
            _fragment = hash >= 0 ? rest.Substring(hash) : "";
            if (hash >= 0)
            {
                rest = rest.Substring(0, hash);
            }

            int question = rest.IndexOf('?');
            if (question >= 0)
            {
                _baseUrl = rest.Substring(0, question);
                foreach (string pair in rest.Substring(question + 1).Split('&'))
                {
                    if (pair.Length == 0)
                    {
                        continue;
                    }
                    int equals = pair.IndexOf('=');
                    _parameters.Add(equals < 0
                                        ? new KeyValuePair<string, string>(pair, null)
                                        : new KeyValuePair<string, string>(pair.Substring(0, equals), pair.Substring(equals + 1)));
                }
            }
            else
            {
                _baseUrl = rest;
            }
        }

        /// <summary>
        /// Scheme, host and path, without query or fragment.
        /// </summary>
        public string GetBaseUrl()
        {
            return _baseUrl;
        }

        /// <summary>
        /// Scheme and host (with port), e.g. "http://www.example.com:8080"; "" for a relative URL.
        /// </summary>
        public string GetDomainUrl()
        {
            int schemeEnd = _baseUrl.IndexOf("://", StringComparison.Ordinal);
            if (schemeEnd < 0)
            {
                return "";
            }
            int pathStart = _baseUrl.IndexOf('/', schemeEnd + 3);
            return pathStart < 0 ? _baseUrl : _baseUrl.Substring(0, pathStart);
        }

        public string GetQueryString()
        {
            return string.Join("&", _parameters.Select(p => p.Value == null ? p.Key : p.Key + "=" + p.Value));
        }

        public string GetUrl()
        {
            string query = GetQueryString();
            return _baseUrl + (query.Length > 0 ? "?" + query : "") + _fragment;
        }

        /// <summary>
        /// Replaces the value of the named parameter, or appends the parameter when it is absent.
        /// </summary>
        public void UpdateParameter(string name, string value)
        {
            int index = _parameters.FindIndex(p => p.Key == name);
            var parameter = new KeyValuePair<string, string>(name, value ?? "");
            if (index >= 0)
            {
                _parameters[index] = parameter;
            }
            else
            {
                _parameters.Add(parameter);
            }
        }

        /// <summary>
        /// The page number held in the named parameter; 1 when the parameter is absent or not a number.
        /// </summary>
        public int GetCurrentPaginationPage(string parameterName)
        {
            int page;
            foreach (KeyValuePair<string, string> parameter in _parameters)
            {
                if (parameter.Key == parameterName &&
                    int.TryParse(parameter.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out page))
                {
                    return page;
                }
            }
            return 1;
        }
    }
}
