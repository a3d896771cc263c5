using System.Globalization;

namespace MqCenCore
{
    /// <summary>The languages of the product's texts; each value is its culture's LCID.</summary>
    public enum LocalizedLanguage
    {
        English = 9,
        English_United_States = 1033
    }

    /// <summary>
    /// A culture-edition code names the culture of the texts and, after "_", the edition they
    /// are written for (e.g. "en-US" or "en-US_K12").
    /// </summary>
    public static class Localization
    {
        private const char EDITION_SEPARATOR = '_';

        public static string BuildCultureEditionCode(LocalizedLanguage language, string edition)
        {
            string culture = new CultureInfo((int)language).Name;
            return string.IsNullOrEmpty(edition) ? culture : culture + EDITION_SEPARATOR + edition;
        }

        /// <summary>The culture of a culture-edition code.</summary>
        public static string ExtractCulture(string cultureEditionCode)
        {
            return (cultureEditionCode ?? "").Split(EDITION_SEPARATOR)[0];
        }
    }
}
