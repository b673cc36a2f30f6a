/*
 * Converts objects to and from BinaryFormatter bytes, kept in a file or a Base64 string, and to
 * and from XML text through XmlSerializer. On failure the methods behave differently: Serialize
 * propagates, SerializeToString returns null, the two binary deserializers return default(T),
 * SerializeToXml returns null, and DeserializeFromXml logs and rethrows. Before XML is parsed,
 * characters and character references that XML 1.0 forbids are stripped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace Core
{
    public static class SerializerHelper
    {
        private static readonly log4net.ILog LogWriter = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// FileMode.Create overwrites an existing file; the finally block closes the stream even
        /// when serialization throws.
        /// </summary>
        public static void Serialize(string filename, object objectToSerialize)
        {
            if (objectToSerialize == null)
            {
                throw new ArgumentNullException("objectToSerialize cannot be null");
            }

            Stream saveFile = null;
            try
            {
                saveFile = File.Open(filename, FileMode.Create);
                var binaryFormatter = new BinaryFormatter();
                binaryFormatter.Serialize(saveFile, objectToSerialize);
            }
            finally
            {
                if (saveFile != null)
                {
                    saveFile.Close();
                }
            }
        }

        /// <summary>
        /// The null check sits outside the try, so a null argument still throws while serializer
        /// failures return null.
        /// </summary>
        public static string SerializeToString(object objectToSerialize)
        {
            if (objectToSerialize == null)
            {
                throw new ArgumentNullException("objectToSerialize cannot be null");
            }

            try
            {
                var ms = new MemoryStream();
                var serializer = new BinaryFormatter();
                serializer.Serialize(ms, objectToSerialize);
                ms.Flush();
                return Convert.ToBase64String(ms.ToArray());
            }
            catch (Exception ex)
            {
                LogWriter.Error("Failed binary serializing [" + APICommon.Common.ErrorHandler.ExtractExceptionInfo(ex) + "]");
            }
            return null;
        }

        /// <summary>
        /// Any failure, whether a missing file, bad data or a stored object not castable to T, is
        /// logged and yields default(T).
        /// </summary>
        public static T Deserialize<T>(string filename)
        {
            var result = default(T);
            Stream stream = null;

            try
            {
                stream = File.Open(filename, FileMode.Open);
                var bformatter = new BinaryFormatter();
                result = (T) bformatter.Deserialize(stream);
            }
            catch (Exception ex)
            {
                LogWriter.Error("The application failed to retrieve the inventory - " + ex.Message);
            }
            finally
            {
                if (stream != null)
                {
                    stream.Close();
                }
            }

            return result;
        }

        /// <summary>
        /// Invalid Base64 or a type mismatch is caught and yields default(T), so a null result can
        /// mean either failure or stored data.
        /// </summary>
        public static T DeserializeFromString<T>(string stringToDeserialize)
        {
            var result = default(T);
            try
            {
                var ms = new MemoryStream(Convert.FromBase64String(stringToDeserialize));
                var serializer = new BinaryFormatter();
                result = (T)serializer.Deserialize(ms);
            }
            catch (Exception ex)
            {
                LogWriter.Error("Failed binary deserializing [" + APICommon.Common.ErrorHandler.ExtractExceptionInfo(ex) + "]");
            }
            return result;
        }

        /// <summary>
        /// The serializer is built for the static type T; a value whose runtime type is an
        /// undeclared subclass makes Serialize throw, and the method then returns null.
        /// </summary>
        public static string SerializeToXml<T>(T value)
        {
            if (value != null)
            {
                LogWriter.Debug("Serializing object [" + value.GetType() + "] to XML");
            }
            else
            {
                LogWriter.Warn("Attempt to serialize null object to XML");
            }

            var stringwriter = new StringWriter();
            var serializer = new XmlSerializer(typeof(T));
            try
            {
                serializer.Serialize(stringwriter,value);
                return stringwriter.ToString();
            }
            catch (Exception ex)
            {
                LogWriter.Error("Failed serializing object [" + APICommon.Common.ErrorHandler.ExtractExceptionInfo(ex) + "]");
                return null;
            }
        }

        /// <summary>
        /// The input is cleaned first; the reader resolves no external resources and ignores DTDs,
        /// so doctype declarations and external entities are not loaded. Unlike SerializeToXml,
        /// failures are rethrown.
        /// </summary>
        public static T DeserializeFromXml<T>(string xml)
        {
            LogWriter.Debug("Deserializing XML [" + xml + "] to object [" + typeof (T) + "]");
            try
            {
                var ser = new XmlSerializer(typeof (T));
                var sr = new StringReader(RemoveInvalidXmlContent(xml));
                var reader = new XmlTextReader(sr)
                    {
                        WhitespaceHandling = WhitespaceHandling.Significant,
                        Normalization = true,
                        XmlResolver = null,
                        DtdProcessing = DtdProcessing.Ignore
                    };
                return (T)ser.Deserialize(reader);
            }
            catch (Exception ex)
            {
                LogWriter.Error("Failed deserializing object [" + APICommon.Common.ErrorHandler.ExtractExceptionInfo(ex) + "]");
                throw;
            }
        }

        // Strip invalid XML entities
        private static string RemoveInvalidXmlEntities(string xml)
        {
            // Character references for the C0 control codes other than tab, line feed and carriage
            // return, none of which XML 1.0 allows.
            var strip = new List<string>
                {
                    "&#x0;", "&#x1;", "&#x2;", "&#x3;", "&#x4;", "&#x5;", "&#x6;", "&#x7;", "&#x8;", "&#xB;", "&#xC;",
                        "&#xE;", "&#xF;", "&#x10;", "&#x11;", "&#x12;", "&#x13;", "&#x14;", "&#x15;", "&#x16;", "&#x17;", "&#x18;", "&#x19;",
                        "&#x1A;", "&#x1B;", "&#x1C;", "&#x1D;", "&#x1E;", "&#x1F;"
                };

            var newXml = xml;
            foreach (var s in strip)
            {
                newXml = newXml.Replace(s, "");
                // Covers case variants of each reference: for "&#xB;" the lines remove "&#Xb;",
                // "&#xb;" and "&#XB;" in addition to the exact form.
                newXml = newXml.Replace(s.ToLower().Replace("x", "X"), "");
                newXml = newXml.Replace(s.ToLower(), "");
                newXml = newXml.Replace(s.ToUpper(), "");
            }

            return newXml;
        }

        // Strip invalid XML characters
        private static string RemoveInvalidXmlCharacters(string text)
        {
            // Surrogates are kept because IsXmlChar tests single UTF-16 units and would otherwise
            // drop both halves of characters above U+FFFF.
            var valid = text.Where(ch => XmlConvert.IsXmlChar(ch) || char.IsSurrogate(ch)).ToArray();
            return new string(valid);
        }

        // Remove all invalid XML content, this method is safe to call even if XML is valid
        private static string RemoveInvalidXmlContent(string xml)
        {
            // Raw characters are removed before references are scanned.
            return RemoveInvalidXmlEntities(RemoveInvalidXmlCharacters(xml));
        }
    }
}
