/*
 * Checks XML well-formedness only, by reading the whole string through an XmlReader with default
 * settings; no schema is applied.
 */
using System.Xml;

namespace Utilities
{
    public class XmlValidator
    {
        public XmlValidator()
        {
        }

        public bool XmlValid(string XmlString)
        {
            bool isValid = true;

            try
            {
                // Null or empty input is invalid. Any reader exception, such as a syntax error, a
                // second root or a DOCTYPE, also gives false.
                if (String.IsNullOrEmpty(XmlString) == false)
                {
                    XmlReader reader = XmlReader.Create(new StringReader(XmlString));

                    while (reader.Read()) ;
                }
                else
                {
                    isValid = false;
                }
            }
            catch (Exception)
            {
                isValid = false;
            }

            return isValid;
        }
    }
}
