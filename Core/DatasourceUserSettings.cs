using System;
using APICommon.Common;

namespace Core
{
    /// <summary>
    /// The user's choices per datasource: "UseWhenSearching" / "UseWhenRecheckingPrices", and which
    /// genres are suppressed (datasource name -> genre -> suppressed).
    /// </summary>
    [Serializable]
    public class DatasourceUserSettings
    {
        public SerializableDictionary<string, SerializableDictionary<string, bool>> DatasourceSettings { get; set; }
        public SerializableDictionary<string, SerializableDictionary<string, bool>> SuppressedGenres { get; set; }

        public DatasourceUserSettings()
        {
            DatasourceSettings = new SerializableDictionary<string, SerializableDictionary<string, bool>>();
            SuppressedGenres = new SerializableDictionary<string, SerializableDictionary<string, bool>>();
        }
    }
}
