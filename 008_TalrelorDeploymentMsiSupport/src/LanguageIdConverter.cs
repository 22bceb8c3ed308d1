/*
 * Maps between MSI language ID strings and culture names for the few languages the setup supports;
 * anything else falls back to English. The two maps are not inverses. "zh-Hant" becomes "2052",
 * which maps back to "zh-Hans", and Portuguese turns into English in both directions.
 */
using Talrelor.Deployment.Lib;
using System.Globalization;

namespace Talrelor.Deployment.MsiSupport
{
    public class LanguageIdConverter
    {
        /// <summary>
        /// Converts from BCP-47 to MSI language ID
        /// REF: http://www.w3.org/International/articles/bcp47/
        ///      http://msdn.microsoft.com/en-us/library/cc233965.aspx#CHDFACEB
        /// </summary>
        /// <param name="cultureInfo">.NET CultureInfo object</param>
        /// <returns>MSI language ID as string (as recorded in the Property table)</returns>
        public static string CultureToLanguageId(CultureInfo cultureInfo)
        {           
            string langId;
            // cultureInfo must not be null. Only the exact Name strings listed match, so names
            // such as "en-GB" or "zh-CN" take the default.
            var name = cultureInfo.Name;
            switch (name)
            {
                case "en":
                case "en-US":
                case "pt-BR":
                    langId = "1033";
                    break;
                case "zh-CHS":
                case "zh-Hans":
                case "zh-Hant":
                    langId = "2052";
                    break;
                case "ja":
                    langId = "1041";
                    break;
                default:
                    // Unlisted cultures are logged at debug level and mapped to 1033.
                    Logger.Debug("ERROR: Unexpected culture value: " + name);
                    langId = "1033";
                    break;
            }
            Logger.Info("Culture '{0}' translated to language ID '{1}'", name, langId);
            return langId;
        }

        /// <summary>
        /// Converts from LANGUAGE name to BCP-47
        /// Copied from InstallUtilWrapper.LanguageIdToCultureName()
        /// </summary>
        /// <param name="languageId">language name</param>
        /// <returns>RFC 4646 culture string. Only en, zh-Hans, and ja</returns>
        public static string LanguageIdToCultureName(string languageId)
        {
            string cultureName;
            // A null or unlisted ID reaches the default branch, is logged and becomes "en".
            switch (languageId)
            {
                case "1046": //Pt: Portuguese
                case "1033": //En: English
                    cultureName = "en";
                    break;
                case "2052": //Zh: Chinese
                    // REF: http://www.w3.org/International/articles/bcp47/
                    cultureName = "zh-Hans";
                    break;
                case "1041": //Ja: Japanese
                    cultureName = "ja";
                    break;
                default:
                    cultureName = "en";
                    Logger.Write(LogLevel.Info, string.Format("ERROR: Unexpected Language ID value: {0}.  Defaulting to language to 'en'", languageId));
                    break;
            }

            Logger.Write(LogLevel.Info, string.Format("LanguageIdToCultureName() LanguageID={0}, mapped to: {1}", languageId, cultureName));

            return cultureName;
        }
    }
}
