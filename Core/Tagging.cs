/*
 * Writes tag data into audio files read as AIFF, and rewrites cover art URLs to ask for a larger
 * image. PrepareAndTagFile is the entry point: it picks the cover art MIME type from the file
 * extension, calls TagFile, and then deletes the cover art file. TagFile sets process-wide ID3v2
 * options and builds a separate ID3v2 tag from the TrackTAGS values. It then copies that tag onto
 * the file's own tag, adds genre and an optional front cover picture, and saves. A failure while
 * loading or tagging is thrown to the caller rather than returned as false.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using log4net;
using Core;
using System.IO;
using TagLib;
using TagLib.Id3v2;


namespace Core
{
  public class Tagging
  {
    /// <summary>
    /// One log4net logger for the whole class, named after the declaring type.
    /// </summary>
    protected static readonly ILog logWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// Returns true on success and throws on any failure, so it never returns false; callers must
    /// handle exceptions.
    /// </summary>
    private static bool TagFile(string sFilepath, TrackTAGS oTagData)
    {
      logWriter.Debug("Tagging file [" + sFilepath + "]");
      // These are static TagLib settings, so they apply to every ID3v2 tag rendered in the
      // process, not just this file; they are reapplied on each call.
      TagLib.Id3v2.Tag.DefaultVersion = 3;
      TagLib.Id3v2.Tag.ForceDefaultVersion = true;
      TagLib.Id3v2.Tag.DefaultEncoding = TagLib.StringType.UTF16;
      TagLib.Id3v2.Tag.ForceDefaultEncoding = true;
      TagLib.Id3v2.Tag.UseNumericGenres = false;
      logWriter.Debug("Created generic settings");

      TagLib.File foFile;

      try
      {
        // Passing the AIFF MIME type makes TagLib pick its AIFF handler whatever the file
        // extension is; ReadStyle.None skips reading audio properties, which tagging does not
        // need.
        foFile = TagLib.File.Create(sFilepath, "audio/x-aiff", TagLib.ReadStyle.None);
      }
      catch (Exception ex)
      {
        logWriter.Error("Failed loading file [" + sFilepath + "] into Aiff container, maybe it's not a valid .aiff file? [" + ex + "]");
        // The original exception is kept as the inner exception so the caller can see why TagLib
        // rejected the file.
        throw new Exception("Failed loading file [" + sFilepath + "] into Aiff container, maybe it's not a valid .aiff file?", ex);
      }

      try
      {
        TagLib.Id3v2.Tag foTagData;
        // The frames are assembled on this detached tag first and only reach the file through the
        // CopyTo call below.
        foTagData = new TagLib.Id3v2.Tag();

        TagLib.Id3v2.TextInformationFrame titleFrame = new TagLib.Id3v2.TextInformationFrame(new TagLib.ByteVector("TIT2"), TagLib.StringType.UTF8);
        titleFrame.Text = new string[] { oTagData.Title };
        foTagData.AddFrame(titleFrame);
        logWriter.Debug("Added title frame [" + titleFrame.Text + "]");

        TagLib.Id3v2.TextInformationFrame artistFrame = new TagLib.Id3v2.TextInformationFrame(new TagLib.ByteVector("TPE1"), TagLib.StringType.UTF8);
        artistFrame.Text = new string[] { oTagData.Artist };
        foTagData.AddFrame(artistFrame);
        logWriter.Debug("Added artist frame [" + artistFrame.Text + "]");

        // The release year is stored in this frame as well as in the TYER frame below.
        TagLib.Id3v2.TextInformationFrame dateFrame = new TagLib.Id3v2.TextInformationFrame(new TagLib.ByteVector("TDAT"), TagLib.StringType.UTF16LE);
        dateFrame.TextEncoding = TagLib.StringType.UTF16LE;
        dateFrame.Text = new string[] { oTagData.Year };
        foTagData.AddFrame(dateFrame);
        logWriter.Debug("Added date frame [" + dateFrame.Text + "]");

        TagLib.Id3v2.TextInformationFrame yearFrame = new TagLib.Id3v2.TextInformationFrame(new TagLib.ByteVector("TYER"));
        yearFrame.Text = new string[] { oTagData.Year };
        foTagData.AddFrame(yearFrame);
        logWriter.Debug("Added year frame [" + yearFrame.Text + "]");

        TagLib.Id3v2.TextInformationFrame labelFrame = new TagLib.Id3v2.TextInformationFrame(new TagLib.ByteVector("TPUB"), TagLib.StringType.UTF8);
        labelFrame.Text = new string[] { oTagData.Label };
        foTagData.AddFrame(labelFrame);
        logWriter.Debug("Added publishing label frame [" + labelFrame.Text + "]");

        TagLib.Id3v2.TextInformationFrame remixerFrame = new TagLib.Id3v2.TextInformationFrame(new TagLib.ByteVector("TPE4"), TagLib.StringType.UTF8);
        remixerFrame.Text = new string[] { oTagData.Remixer };
        foTagData.AddFrame(remixerFrame);
        logWriter.Debug("Added remixed by frame [" + remixerFrame.Text + "]");
        
        // Overwrite is true, so values from the assembled tag replace what the file's tag already
        // holds for those fields.
        foTagData.CopyTo(foFile.Tag, true);
        logWriter.Debug("Copied frame to file object");
        // Genre is set after the copy so CopyTo cannot replace it; it always becomes a
        // single-element array.
        foFile.Tag.Genres = new string[] { oTagData.Genre };
        logWriter.Debug("Added genres [" + foFile.Tag.Genres.Length + "]");

        // A null or empty cover art path means no picture is set on the tag.
        if (oTagData.CoverArt != null && !oTagData.CoverArt.Equals(""))
        {
          logWriter.Debug("Tagging file with picture [" + oTagData.CoverArt + "] [" + oTagData.CoverArt_MIME + "]");
          // This constructor reads the image bytes from the path on disk, so the file must still
          // exist at this point; PrepareAndTagFile deletes it only afterwards.
          TagLib.Picture oPicture = new TagLib.Picture(oTagData.CoverArt);
          if (logWriter.IsDebugEnabled) logWriter.Debug("Loaded cover art Bytes[" + oPicture.Data.Count + "]");
          oPicture.Type = TagLib.PictureType.FrontCover;
          oPicture.MimeType = oTagData.CoverArt_MIME;
          oPicture.Description = "FrontCover";
          logWriter.Debug("Set extended picture data Type[" + oPicture.Type + "] MimeType[" + oPicture.MimeType + "] Description[" + oPicture.Description + "]");

          // Assigning a one-element array replaces any pictures the tag held before.
          foFile.Tag.Pictures = new IPicture[] { oPicture };
          logWriter.Debug("No of pictures registered [" + foFile.Tag.Pictures.Length + "]");
        }
        else
        {
          logWriter.Debug("No cover art to add");
        }

        // Nothing is written to disk until Save; an exception here is logged by the catch below
        // and rethrown.
        foFile.Save();
        logWriter.Debug("Tags saved");

        return true;
      }
      catch (Exception oProblem)
      {
        logWriter.Error("Exception [" + APICommon.Common.ErrorHandler.ExtractExceptionInfo(oProblem) + "]");
        throw;
      }

    }

    /// <summary>
    /// A URL that contains the host name checked below has its size segment swapped, for example
    /// ".../24x24/x.jpg" becomes ".../212x212/x.jpg". Any other URL is returned unchanged.
    /// </summary>
    public static String TransformCovertArtPathToLargerImage(string coverArtPath)
    {
      if (coverArtPath.Contains("beatport.com"))
      {
        logWriter.Debug("Transforming [beatport.com] cover art [" + coverArtPath + "] to larger image");         
        coverArtPath = coverArtPath.Replace("/24x24/", "/212x212/");
        logWriter.Debug("Transformed [" + coverArtPath + "]");
      }
      return coverArtPath;
    }      

    /// <summary>
    /// Returns false only when the tags were saved but the temporary cover art file could not be
    /// deleted. Any tagging failure is thrown instead.
    /// </summary>
    public static bool PrepareAndTagFile(String pathToFile, TrackTAGS tagsToSet)
    {
      logWriter.Info("Tagging track [" + pathToFile + "]");
      if (tagsToSet.CoverArt != null && !tagsToSet.CoverArt.Equals(""))
      {
        // The extension is compared case-insensitively: ".PNG" gives image/png, and anything else
        // (".gif", no extension) falls back to image/jpeg.
        String a_sExt = System.IO.Path.GetExtension(tagsToSet.CoverArt);
        tagsToSet.CoverArt_MIME = "image/jpeg";
        if (a_sExt.ToLower().Equals(".png"))
        {
          tagsToSet.CoverArt_MIME = "image/png";
        }
        logWriter.Debug("MIME type [" + tagsToSet.CoverArt_MIME + "]");
      }

      try
      {        
        // A TagFile exception propagates from here, so the deletion below is skipped and the cover
        // art file is left on disk.
        TagFile(pathToFile, tagsToSet);
      }
      catch (Exception)
      {        
        throw;
      }

      // The cover art path is treated as a temporary file owned by this call and is removed only
      // after tagging succeeded.
      if (tagsToSet.CoverArt != null  && !tagsToSet.CoverArt.Equals("") && System.IO.File.Exists(tagsToSet.CoverArt)) {
        try
        {
          System.IO.File.Delete(tagsToSet.CoverArt);
        }
        catch (Exception ex)
        {
          logWriter.Error("Failed deleting temp cover art file [" + APICommon.Common.ErrorHandler.ExtractExceptionInfo(ex) + "]");
          return false;
        }
      }
      
      return true;
    }
  }
}
