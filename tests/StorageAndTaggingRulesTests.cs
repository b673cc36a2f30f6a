/*
 * Checks two storage rules using throwaway files in the temp folder: how DatabaseManager picks the
 * next id and returns blob columns, and how Tagging.PrepareAndTagFile writes tags and a cover into
 * an AIFF file, which TagLib then reads back. TestFiles builds the inputs in memory, and MakeAiff
 * writes every chunk length big-endian through WriteBE.
 */
using System;
using System.IO;
using System.Text;
using Core;
using Xunit;

namespace LantaRel.Tests
{
    public class StorageAndTaggingRulesTests
    {
        [Fact]
        public void DatabaseManagerHandsOutTheFirstFreeIdBelowAnExistingOneElseTheNextOneAndReadsBlobs()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".s3db");
            DatabaseManager db = new DatabaseManager(file);
            try
            {
                db.ExecuteNonQuery("create table items (id integer);");
                // Traced: an empty table gives 0, ids 0, 1 and 2 give 3, and after 1 is deleted
                // the gap at 1 is handed out before 3.
                Assert.Equal(0, db.GetNextId("items", "id"));
                db.ExecuteNonQuery("insert into items values (0); insert into items values (1); insert into items values (2);");
                Assert.Equal(3, db.GetNextId("items", "id"));
                db.ExecuteNonQuery("delete from items where id = 1;");
                Assert.Equal(1, db.GetNextId("items", "id"));

                // Blobs come back as they were stored.
                db.ExecuteNonQuery("create table files (data blob); insert into files values (x'00ff');");
                // The hex literal stores the bytes 0x00 and 0xFF, which must come back as a byte
                // array equal to 0 and 255.
                Assert.Equal(new byte[] { 0, 255 }, db.GetDataTable("select data from files;").Rows[0]["data"]);
            }
            finally
            {
                db.Disconnect();
                File.Delete(file);
            }
        }

        [Fact]
        public void TaggingWritesTheTagsAndCoverIntoAnAiffFileAndDeletesTheCoverFile()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            string aiff = Path.Combine(dir, "track.aiff");
            File.WriteAllBytes(aiff, TestFiles.MakeAiff(2000));
            string cover = Path.Combine(dir, "cover.png");
            File.WriteAllBytes(cover, TestFiles.Png1x1);

            Assert.True(Tagging.PrepareAndTagFile(aiff, new TrackTAGS { Title = "Night Drive", Artist = "Ana Lee", Year = "2026", Label = "Deep Label", Remixer = "Bo Dub", Genre = "Deep House", CoverArt = cover }));

            // ReadStyle.None skips reading audio properties, so only the tags written by the call
            // under test are checked.
            TagLib.File tagged = TagLib.File.Create(aiff, "audio/x-aiff", TagLib.ReadStyle.None);
            Assert.Equal("Night Drive", tagged.Tag.Title);
            Assert.Equal("Ana Lee", tagged.Tag.Performers[0]);
            Assert.Equal("Deep House", tagged.Tag.Genres[0]);
            Assert.Equal("image/png", tagged.Tag.Pictures[0].MimeType);
            // PrepareAndTagFile is expected to remove the cover image once it has been embedded.
            Assert.False(File.Exists(cover));
            Directory.Delete(dir, true);
        }
    }

    /// <summary>
    /// Small media files made by the tests.
    /// </summary>
    public static class TestFiles
    {
        public static readonly byte[] Png1x1 = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");

        /// <summary>
        /// A mono 16-bit 44.1 kHz AIFF file of silence.
        /// </summary>
        public static byte[] MakeAiff(int frames)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            // The SSND body is an 8-byte offset and block-size header plus 2 bytes per mono 16-bit
            // frame, so 2000 frames give 4008.
            int ssndSize = 8 + frames * 2;
            // The FORM length covers the AIFF type (4), the whole COMM chunk (8 header plus 18
            // body), the SSND header (8) and its body: for 2000 frames, 4 + 26 + 8 + 4008 = 4046.
            w.Write(Encoding.ASCII.GetBytes("FORM")); WriteBE(w, 4 + 26 + 8 + ssndSize); w.Write(Encoding.ASCII.GetBytes("AIFF"));
            w.Write(Encoding.ASCII.GetBytes("COMM")); WriteBE(w, 18);
            w.Write(new byte[] { 0, 1 }); WriteBE(w, frames); w.Write(new byte[] { 0, 16 });
            // The last 10 bytes of the 18-byte COMM body hold the sample rate as an 80-bit
            // extended float.
            w.Write(new byte[] { 0x40, 0x0E, 0xAC, 0x44, 0, 0, 0, 0, 0, 0 });
            w.Write(Encoding.ASCII.GetBytes("SSND")); WriteBE(w, ssndSize); WriteBE(w, 0); WriteBE(w, 0);
            w.Write(new byte[frames * 2]);
            return ms.ToArray();
        }

        private static void WriteBE(BinaryWriter w, int value)
        {
            // BinaryWriter writes integers little-endian, so the four bytes are written by hand,
            // most significant first: 18 becomes 00 00 00 12.
            w.Write(new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value });
        }
    }
}
