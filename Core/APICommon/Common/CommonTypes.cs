/*
 * General helpers: a dictionary that writes itself as item, key and value elements for
 * XmlSerializer, a formatter that flattens an exception chain into one log string, a deep copy
 * through binary serialization, and the price and search values used when reading stores.
 * SearchCriteria tests a DLL_Track against its criteria and uses StringHelper to strip mix names
 * from both titles before comparing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Core;

namespace APICommon.Common
{
    /// <summary>
    /// A dictionary that XmlSerializer can write and read.
    /// </summary>
    [Serializable]
    [XmlRoot("dictionary")]
    public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>, IXmlSerializable
    {
        public SerializableDictionary()
        {
        }

        /// <summary>
        /// Dictionary restores its entries through this constructor during binary deserialization,
        /// which ObjectCopier.Clone relies on for [Serializable] graphs.
        /// </summary>
        protected SerializableDictionary(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
            XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));
            // IsEmptyElement has to be read before Read() moves past the start tag; for an empty
            // <dictionary/> there is no end tag, so returning early avoids consuming the next
            // sibling.
            bool wasEmpty = reader.IsEmptyElement;
            reader.Read();
            if (wasEmpty)
            {
                return;
            }
            // Each pass reads one item holding a key and a value; MoveToContent skips whitespace
            // between items so this check finds the dictionary's closing tag.
            while (reader.NodeType != XmlNodeType.EndElement)
            {
                reader.ReadStartElement("item");
                reader.ReadStartElement("key");
                TKey key = (TKey)keySerializer.Deserialize(reader);
                reader.ReadEndElement();
                reader.ReadStartElement("value");
                TValue value = (TValue)valueSerializer.Deserialize(reader);
                reader.ReadEndElement();
                // The indexer is used, so a key that appears twice keeps its last value instead of
                // throwing.
                this[key] = value;
                reader.ReadEndElement();
                reader.MoveToContent();
            }
            // Consumes the wrapper's end tag so the caller's reader continues after the
            // dictionary.
            reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {
            XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
            XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));
            // No wrapper element is written here, because XmlSerializer writes the root element
            // around this content, the same start tag ReadXml steps over.
            foreach (TKey key in Keys)
            {
                writer.WriteStartElement("item");
                writer.WriteStartElement("key");
                keySerializer.Serialize(writer, key);
                writer.WriteEndElement();
                writer.WriteStartElement("value");
                valueSerializer.Serialize(writer, this[key]);
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
        }
    }

    public static class ErrorHandler
    {
        public static string ExtractExceptionInfo(Exception ex)
        {
            return ExtractExceptionInfo(ex, null);
        }

        /// <summary>
        /// The context, then type, message and stack of the exception and of each inner exception.
        /// </summary>
        public static string ExtractExceptionInfo(Exception ex, string context)
        {
            StringBuilder info = new StringBuilder();
            if (!string.IsNullOrEmpty(context))
            {
                info.Append(context).Append(": ");
            }
            // Walks the InnerException chain, e.g. "ctx: System.Exception: outer trace --> Inner:
            // System.IO.IOException: inner trace".
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                if (e != ex)
                {
                    info.Append(" --> Inner: ");
                }
                info.AppendFormat("{0}: {1} {2}", e.GetType().FullName, e.Message, e.StackTrace);
            }
            return info.ToString();
        }
    }

    public static class ObjectCopier
    {
        /// <summary>
        /// A deep copy of a [Serializable] object graph.
        /// </summary>
        public static T Clone<T>(T source)
        {
            // Null input returns default(T) without serializing; ReferenceEquals avoids any ==
            // operator that T defines.
            if (ReferenceEquals(source, null))
            {
                return default(T);
            }
            // Every object in the graph has to be [Serializable], or Serialize throws a
            // SerializationException.
            BinaryFormatter formatter = new BinaryFormatter();
            using (MemoryStream stream = new MemoryStream())
            {
                formatter.Serialize(stream, source);
                // Rewinds to the start so Deserialize reads what Serialize just wrote.
                stream.Position = 0;
                return (T)formatter.Deserialize(stream);
            }
        }
    }

    /// <summary>
    /// A price read from a store page, before it is attached to a track.
    /// </summary>
    [Serializable]
    public class PriceData
    {
        public double Price { get; set; }
        public string CurrencyIndicator { get; set; }
        public string CurrencyCode { get; set; }
        public string Format { get; set; }
        public string CatNumber { get; set; }

        public PriceData(double price, string currencyIndicator, string currencyCode, string format, string catNumber)
        {
            Price = price;
            // Only the indicator is turned from null into empty; the other strings can stay null,
            // and DLL_Track.AddPrice replaces those with "".
            CurrencyIndicator = currencyIndicator ?? "";
            CurrencyCode = currencyCode;
            Format = format;
            CatNumber = catNumber;
        }

        public PriceData(PriceData other) : this(other.Price, other.CurrencyIndicator, other.CurrencyCode, other.Format, other.CatNumber)
        {
        }
    }

    /// <summary>
    /// What to search the stores for: any of artist, title and label.
    /// </summary>
    public class SearchCriteria
    {
        public string Artist { get; private set; }
        public string Title { get; private set; }
        public string Label { get; private set; }
        public bool ExactMatch { get; private set; }

        public SearchCriteria(string artist, string title) : this(artist, title, "", false)
        {
        }

        public SearchCriteria(string artist, string title, bool exactMatch) : this(artist, title, "", exactMatch)
        {
        }

        public SearchCriteria(string artist, string title, string label, bool exactMatch)
        {
            Artist = artist ?? "";
            Title = title ?? "";
            Label = label ?? "";
            ExactMatch = exactMatch;
        }

        /// <summary>
        /// A store result matches when every given criterion loosely matches the track.
        /// </summary>
        public bool LooseMatches(DLL_Track track)
        {
            // The artist criterion is searched in artist and remixer joined by a space, so an
            // artist named only as remixer still matches; ExactMatch plays no part in this test.
            return Contains(track.Artist + " " + track.Remixer, Artist)
                   && Contains(StringHelper.RemoveMixFromTrackName(track.Title), StringHelper.RemoveMixFromTrackName(Title))
                   && Contains(track.PublishingLabel, Label);
        }

        private static bool Contains(string value, string wanted)
        {
            // An empty criterion matches anything; otherwise a case-insensitive substring test on
            // the trimmed criterion, e.g. " deep " matches the label "Deep House Records". A
            // criterion of only spaces trims to "" and matches every value.
            return string.IsNullOrEmpty(wanted) || (value ?? "").IndexOf(wanted.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
