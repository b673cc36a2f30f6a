/*
 * Answers track history questions by delegating each query and change to DataAccessManager. It
 * also keeps a separate legacy history dictionary that ConfigurationHelper loads once in the
 * constructor. Entries are retained for 180 days, and CleanupTrackHistory passes the matching
 * cutoff date to DataAccessManager.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using log4net;
using APICommon.Common;

namespace Core
{

  /// <summary>
  /// Manages the history of known tracks.
  /// </summary>
  public class TrackHistoryManager
  {
    protected static readonly ILog objLogging = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    ConfigurationHelper oConfHelper;
    private DataAccessManager oDataAccessManager;
    
    private Dictionary<string, DLL_ListenedTrack> oLEGACYListenedTracks = new Dictionary<string, DLL_ListenedTrack>();
    private int iDaysToRetainHistory = 180;

    public TrackHistoryManager(ConfigurationHelper setConfigurationHelper, DataAccessManager setDataAccessManager)
    {
      oConfHelper = setConfigurationHelper;
      oDataAccessManager = setDataAccessManager;
      // Loaded once here; later changes through this class go to DataAccessManager and are not
      // reflected in this dictionary.
      oLEGACYListenedTracks = oConfHelper.LoadTrackHistory();

      objLogging.Debug("[" + oLEGACYListenedTracks.Count + "] tracks loaded into history from LEGACY storage");
      objLogging.Debug("[" + oDataAccessManager.GetTrackHistoryCount() + "] tracks in history");
      objLogging.Debug("Days to retain history [" + iDaysToRetainHistory + "]");

    }

    /// <summary>
    /// The true flag makes any call a compile-time error, not just a warning.
    /// </summary>
    [Obsolete("Method will be replaced with GetHistoryTrackCount", true)]
    public int GetListenedTrackCount() {
      return oDataAccessManager.GetTrackHistoryCount();
    }
    
    public Dictionary<string, DLL_ListenedTrack> GetLegacyTrackHistory() 
    {
      return oLEGACYListenedTracks;
    }

    public DateTime GetOldestHistoryTrackDate()
    {
      TrackHistoryItem thi = oDataAccessManager.GetOldestHistoryTrack();
      if (thi == null)
      {
        // DateTime.MinValue stands for an empty history, so callers should test for it before
        // using the date.
        return DateTime.MinValue;
      }
      return thi.DateAdded;
    }

    public bool AddTrackToHistory(DLL_Track oTrackToAdd)
    {
      var bSuccess = oDataAccessManager.AddTrackToHistory(oTrackToAdd);
      objLogging.Debug("Added ["+bSuccess+"] track [" + oTrackToAdd.Title + "] [" + oTrackToAdd.Artist + "] to history");
      return bSuccess;      
    }

    public bool RemoveTrackFromHistory(DLL_Track oTrackToRemove)
    {
      // An id of -1 or lower means the track is not in history, and the method returns false
      // without attempting removal.
      var id = oDataAccessManager.GetTrackHistoryId(oTrackToRemove);
      if (id > -1)
      {
        var removedSuccessfully = oDataAccessManager.RemoveTrackFromHistoryById(id);
        objLogging.Debug("Removed [" + removedSuccessfully + "] track [" + oTrackToRemove.Title + "] [" + oTrackToRemove.Artist + "] from history");
        return removedSuccessfully;
      }

      return false;
    }

    public bool TrackInHistory(DLL_Track trackToCompare)
    {
      objLogging.Debug("Checking history for track [" + trackToCompare.Title + "] [" + trackToCompare.Artist + "]");
      if (oDataAccessManager.TrackInHistory(trackToCompare))
      {
        objLogging.Debug("In history");
        return true;
      }     
      objLogging.Debug("Not in history");
      return false;      
    }

    public void CleanupTrackHistory()
    {
      // For example, with 180 days retained and today's date, the cutoff passed on is 180 days
      // before now, time of day included.
      oDataAccessManager.CleanUpTrackHistory(DateTime.Now.AddDays(this.iDaysToRetainHistory * -1));
    }

  }
}
