/*
 * Checks core rules that need no server: locked settings overriding stored ones, ValidateSettings
 * repairing bad values, SerializerHelper round trips through strings, XML and files, and
 * TrackFetchResult paging. Each test builds its own objects. The locked-setting test changes
 * static state in LockedAppSettingManager and always restores an empty lock list, so later tests
 * see no locks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using APICommon.Common;
using Core;
using Xunit;

namespace LantaRel.Tests
{
    public class CoreRulesTests
    {
        [Fact]
        public void LockedSettingOverridesTheStoredValueByFieldName()
        {
            // Locks are keyed by the DLL_Settings field name. ParseAppSettings copies the locked
            // value over the passed settings, while unlocked fields such as iFastPreviewSeconds
            // come through unchanged.
            LockedAppSettingManager.SetLockedSettings(new List<LockedAppSetting> { new LockedAppSetting("DontStreamPlayback", true) });
            try
            {
                DLL_Settings settings = LockedAppSettingManager.ParseAppSettings(new DLL_Settings { DontStreamPlayback = false, iFastPreviewSeconds = 7 });
                Assert.True(settings.DontStreamPlayback);
                Assert.Equal(7, settings.iFastPreviewSeconds);
                // GetAppSetting returns the locked value for a locked name, and the given default
                // (false here) for a name with no lock.
                Assert.Equal(true, LockedAppSettingManager.GetAppSetting("DontStreamPlayback", false));
                Assert.Equal(false, LockedAppSettingManager.GetAppSetting("bWarnOnStreamingPlayback", false));
            }
            finally
            {
                // Locks are static, so they are cleared in finally even when an assertion above
                // throws.
                LockedAppSettingManager.SetLockedSettings(new List<LockedAppSetting>());
            }
        }

        [Fact]
        public void ValidateSettingsRepairsValuesThatWouldBreakTheTimers()
        {
            // Zero durations and an unknown sort order are the broken inputs. Afterwards the test
            // requires only positive durations, and "desc" as the fallback order.
            DLL_Settings settings = new DLL_Settings { iFastPreviewSeconds = 0, iFastPreviewSkipPercent = 0, sSortOrder = "sideways" };
            settings.ValidateSettings();
            Assert.True(settings.iFastPreviewSeconds > 0);
            Assert.True(settings.iFastPreviewSkipPercent > 0);
            Assert.Equal("desc", settings.sSortOrder);
        }

        [Fact]
        public void SerializerHelperRoundTripsTracksSettingsAndDictionaries()
        {
            DLL_Track track = new DLL_Track("Night Drive", "Ana Lee", "Dub Mix", "Deep Label", new[] { "Deep House" }, new DateTime(2026, 12, 1), "http://x/p.mp3", "");
            track.AddPrice("Beatport", new PriceData(1.49, "$", "USD", "mp3", "CAT1"));
            // A one-item list goes to a string and back. DLL_Track equality and the 1.49 price
            // show that the track and its price list survive.
            DLL_Track copy = SerializerHelper.DeserializeFromString<List<DLL_Track>>(SerializerHelper.SerializeToString(new List<DLL_Track> { track }))[0];
            Assert.Equal(track, copy);
            Assert.Equal(1.49, copy.Prices[0].Price);

            SerializableDictionary<string, DateTime> times = new SerializableDictionary<string, DateTime> { { "Beatport", new DateTime(2026, 12, 17, 8, 0, 0) } };
            SerializableDictionary<string, DateTime> timesCopy = SerializerHelper.DeserializeFromXml<SerializableDictionary<string, DateTime>>(SerializerHelper.SerializeToXml(times));
            Assert.Equal(times["Beatport"], timesCopy["Beatport"]);

            // An escaped line feed is a valid XML character and stays in the text.
            Assert.Equal("Line one\nLine two", SerializerHelper.DeserializeFromXml<List<string>>("<ArrayOfString><string>Line one&#xA;Line two</string></ArrayOfString>")[0]);

            // A unique name under the temp folder keeps runs apart. The file is deleted before the
            // assertions, so a failing assertion leaves no file behind.
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dat");
            SerializerHelper.Serialize(file, new DLL_Settings { CurrencyCode = "EUR", DefaultFetchTimespan = TimeSpan.FromDays(14) });
            DLL_Settings settings = SerializerHelper.Deserialize<DLL_Settings>(file);
            File.Delete(file);
            Assert.Equal("EUR", settings.CurrencyCode);
            // A TimeSpan must survive file serialisation: 14 days go in and TotalDays is 14 coming
            // out.
            Assert.Equal(14, settings.DefaultFetchTimespan.TotalDays);
        }

        [Fact]
        public void TrackFetchResultPagesOnlyWithANextUrlAndCountsAtLeastTheTracksKept()
        {
            List<DLL_Track> kept = new List<DLL_Track> { new DLL_Track(), new DLL_Track(), new DLL_Track() };
            // Both a null and an empty next URL mean there is no further page.
            Assert.False(new TrackFetchResult(kept, null, 0).IsAnotherPageToFetch());
            Assert.False(new TrackFetchResult(kept, "", 0).IsAnotherPageToFetch());
            TrackFetchResult paged = new TrackFetchResult(kept, "http://store/list?page=2", 1, true);
            Assert.True(paged.IsAnotherPageToFetch());
            Assert.True(paged.OlderTrackFound());
            // The result was built with a raw count of 1 but holds three kept tracks, and it still
            // reports 3, so the raw count never falls below the number kept.
            Assert.Equal(3, paged.GetNoOfRawTracksFound());
        }
    }
}
