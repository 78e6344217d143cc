using System;
using System.Diagnostics;

namespace MWP_API
{
    /// <summary>
    /// Static string and process helpers shared by the API classes.
    /// </summary>
    class Util
    {
        /// <summary>
        /// Fast static method to decode xml
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        static public string FastXmlDecode(string xml)
        {
            // Replacing "&amp;" last means "&amp;lt;" decodes to "&lt;" rather than "<".
            // Apostrophe entities are left as they are.
            string decodedXml = xml;
            decodedXml = decodedXml.Replace("&lt;", "<");
            decodedXml = decodedXml.Replace("&gt;", ">");
            decodedXml = decodedXml.Replace("&quot;", "\"");
            decodedXml = decodedXml.Replace("&amp;", "&");
            return decodedXml;
        }

        /// <summary>
        /// Fast static method to encode xml
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        static public string FastXmlEncode(string xml)
        {
            // Ampersands are not escaped, so an encoded string that already contains "&lt;"
            // decodes back to "<". The round trip with FastXmlDecode is therefore not exact.
            string encodedXml = xml;
            encodedXml = encodedXml.Replace("<", "&lt;");
            encodedXml = encodedXml.Replace(">", "&gt;");
            encodedXml = encodedXml.Replace("\"", "&quot;");
            return encodedXml;
        }

        /// <summary>
        /// Fast static way to start new process
        /// </summary>
        /// <param name="ExeName"></param>
        /// <param name="Arguments"></param>
        /// <param name="WindowStyle"></param>
        /// <param name="WaitForExit"></param>
        /// <returns></returns>
        static public bool Shell( string ExeName,
            string Arguments,
            ProcessWindowStyle WindowStyle,
            bool WaitForExit)
        {
            Process cmd = new Process();
            // An empty argument string uses the single-argument ProcessStartInfo constructor. A
            // null argument string takes the else branch.
            if (Arguments == "")
            {
                cmd.StartInfo = new ProcessStartInfo(ExeName);
            }
            else
            {
                cmd.StartInfo = new ProcessStartInfo(ExeName, Arguments);
            }
            cmd.StartInfo.WindowStyle = WindowStyle;
            // Shell execute is needed for WindowStyle to apply, and it lets ExeName be a document
            // or URL as well as an executable.
            cmd.StartInfo.UseShellExecute = true;

            // Start returns false when an existing process was reused instead of a new one being
            // started. Without shell execute, a missing file throws.
            bool rVal = cmd.Start();
            if (WaitForExit)
            {
                // Blocks the calling thread with no timeout until the started process exits.
                cmd.WaitForExit();
            }
            return rVal;
        }
    }

}
