/*
 * Reads and writes one object of any type T as an XML file through XmlSerializer. Neither method
 * throws: every failure, from a missing file to a type the serializer rejects, is traced as an
 * error and turned into a false return, so callers must test the bool.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Xml.Serialization;

namespace Belvofen.Nornerex.Utils
{
    /// <summary>
    /// Loads and saves an object as an XML file.
    /// </summary>
    public class XmlObjectFile
    {
        public static bool Load<T>(string sFileName, ref T obj)
        {
            try
            {
                if (!File.Exists(sFileName))
                {
                    return false;
                }
                using (FileStream fs = new FileStream(sFileName, FileMode.Open, FileAccess.Read))
                {
                    // obj is assigned only after deserializing and the cast succeed, so on any
                    // false return the caller's value stays as it was.
                    obj = (T)new XmlSerializer(typeof(T)).Deserialize(fs);
                }
                return true;
            }
            catch (Exception e)
            {
                Trace.TraceError("XmlObjectFile.Load(" + sFileName + "): Exception " + e.Message);
                return false;
            }
        }

        public static bool Save<T>(string sFileName, T obj)
        {
            try
            {
                // FileMode.Create makes a new file or truncates an existing one before writing.
                using (FileStream fs = new FileStream(sFileName, FileMode.Create, FileAccess.Write))
                {
                    new XmlSerializer(typeof(T)).Serialize(fs, obj);
                }
                return true;
            }
            catch (Exception e)
            {
                Trace.TraceError("XmlObjectFile.Save(" + sFileName + "): Exception " + e.Message);
                return false;
            }
        }
    }
}
