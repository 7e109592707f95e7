/*
 * Picks French or English text for each setting from the game's saved language preference. It
 * wraps that text in a ConfigDescription whose attached attributes give the settings manager a
 * category, a display name and a visibility flag.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace CyvaNia.CharacterLevel
{
    internal sealed class ConfigurationManagerAttributes
    {
        public string Category;
        public string DispName;
        public bool? Browsable;
    }

    internal static class ModSettings
    {
        internal static bool French
        {
            get
            {
                // The preference is read again on every access. French, Français or fr, or any
                // value starting with fr-, in any letter case, counts as French; anything else,
                // including a missing preference, gives English.
                string language = PlayerPrefs.GetString("language", "English");
                return
                    string.Equals(language, "French", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(language, "Français", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(language, "fr", StringComparison.OrdinalIgnoreCase) ||
                    language.StartsWith("fr-", StringComparison.OrdinalIgnoreCase);
            }
        }

        internal static ConfigDescription Describe(
            string frenchName, string englishName,
            string frenchDescription, string englishDescription,
            AcceptableValueBase range = null,
            string frenchCategory = "Général", string englishCategory = "General",
            bool hidden = false)
        {
            // Read once, so every field of one description uses the same language.
            bool french = French;
            return new ConfigDescription(
                french ? frenchDescription : englishDescription,
                range,
                new ConfigurationManagerAttributes
                {
                    Category = french ? frenchCategory : englishCategory,
                    DispName = french ? frenchName : englishName,
                    Browsable = !hidden
                });
        }
    }
}
