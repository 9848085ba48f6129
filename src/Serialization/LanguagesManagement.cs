/*
 * Looks up localized text for the language named in WhatLanguage, choosing between an English and
 * a French table for general entries, buttons and headers. Each lookup switches on WhatLanguage
 * and returns string.Empty when it matches neither constant, so WhatLanguage must be set to
 * English or French before any text is requested. The static properties at the end wrap
 * general-entry lookups under fixed keys.
 */
using System;

namespace Serialization
{
    public static class LanguagesManagement
    {
        public const string English = "english";
        public const string French = "french";
        /// <summary>
        /// Shared by every lookup; the switch comparison is case-sensitive, so a value of "English"
        /// matches no case.
        /// </summary>
        public static string WhatLanguage { get; set; }

        public static string getFromDictionaries(string entry)
        {
            try
            {
                var result = string.Empty;
                switch (WhatLanguage)
                {
                    case English: Dictionnaries.english.TryGetValue(entry, out result); break;
                    case French: Dictionnaries.french.TryGetValue(entry, out result); break;
                }
                return result;
            }
            catch (Exception)
            {
                // Only this general lookup catches exceptions, turning them into visible marker
                // text; the button and header lookups let theirs propagate to the caller.
                return "ERROR: " + entry;
            }
        }

        public static string getButtonFromDictionnaries(string entry)
        {
            string result = string.Empty;
            switch (WhatLanguage)
            {
                case English: Dictionnaries.Buttons.english.TryGetValue(entry, out result); break;
                case French: Dictionnaries.Buttons.french.TryGetValue(entry, out result); break;
            }
            return result;
        }


        public static string getFromHeader(string entry)
        {
            string result = string.Empty;
            switch (WhatLanguage)
            {
                case English: Dictionnaries.Header.english.TryGetValue(entry, out result); break;
                case French: Dictionnaries.Header.french.TryGetValue(entry, out result); break;
            }
            return result;
        }


        /// <summary>
        /// These are re-evaluated on every access, so they follow later changes to WhatLanguage.
        /// </summary>
        public static string Yes { get { return getFromDictionaries("Yes"); } }
        public static string No { get { return getFromDictionaries("No"); } }
        public static string OK { get { return getFromDictionaries("OK"); } }
        public static string SavingTitle { get { return getFromDictionaries("Saving"); } }
        public static string SavingQuestion { get { return getFromDictionaries("SavingQuestion"); } }
        public static string Active { get { return getFromDictionaries("Active"); } }
        public static string Inactive { get { return getFromDictionaries("Inactive"); } }
    }
}
