/*
 * Holds translation tables keyed by language, each a string-to-string map, in one shared static
 * dictionary.
 */
using System.Collections.Generic;

namespace BraviNia
{
	public class BrivovelTranslator
  {
        public static Dictionary<string, Dictionary<string, string>> translations = new Dictionary<string, Dictionary<string, string>>();

        public static Dictionary<string, string> getLanguage(string language)
        {
            Dictionary<string, string> result = null;
            try
            {
                // A missing or null language key throws inside the indexer, and the catch turns
                // that into a null result.
                result = translations[language];
            }
            catch (System.Exception)
            {
            }
            return result;
        }
    }
}
