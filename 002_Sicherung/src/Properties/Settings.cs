/*
 * User-scoped settings with one shared, synchronized instance. Typed properties read and write
 * through the base indexer, and Save() persists every value. The string collections hold the
 * folders to back up, the log lines, the per-folder flags and the Outlook entry. Those with a
 * default value start as an empty list.
 */
namespace Sicherungsroboter.Properties
{
    using System.Collections.Specialized;
    using System.Configuration;

    /// <summary>
    /// The program's user settings, saved per user by Save().
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// An XML-serialized empty string array. As a default value it yields an empty
        /// StringCollection rather than no list; Log and Ordner carry no such default.
        /// </summary>
        private const string leereListe = "<?xml version=\"1.0\" encoding=\"utf-16\"?><ArrayOfString xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" />";

        /// <summary>
        /// Synchronized wraps the instance so that calls from several threads are serialized.
        /// </summary>
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public Settings()
        {
            // Mono saves a setting that was not set since loading as an empty value: set them all.
            foreach (SettingsProperty property in this.Properties)
            {
                // Reading the indexer loads the stored or default value, and writing that value
                // back counts it as set.
                this[property.Name] = this[property.Name];
            }
        }

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool asAdmin
        {
            get { return (bool)this["asAdmin"]; }
            set { this["asAdmin"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool doShutdown
        {
            get { return (bool)this["doShutdown"]; }
            set { this["doShutdown"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool Täglich
        {
            get { return (bool)this["Täglich"]; }
            set { this["Täglich"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int Wochentag
        {
            get { return (int)this["Wochentag"]; }
            set { this["Wochentag"] = value; }
        }

        /// <summary>
        /// The time is kept as text, by default "20:00:00".
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("20:00:00")]
        public string Uhrzeit
        {
            get { return (string)this["Uhrzeit"]; }
            set { this["Uhrzeit"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string Zielordner
        {
            get { return (string)this["Zielordner"]; }
            set { this["Zielordner"] = value; }
        }

        [UserScopedSetting]
        public StringCollection Log
        {
            get { return (StringCollection)this["Log"]; }
            set { this["Log"] = value; }
        }

        [UserScopedSetting]
        public StringCollection Ordner
        {
            get { return (StringCollection)this["Ordner"]; }
            set { this["Ordner"] = value; }
        }

        /// <summary>
        /// Holds at most one entry, written by the Einstellungen dialog as "path;True" or
        /// "path;False".
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue(leereListe)]
        public StringCollection Outlook
        {
            get { return (StringCollection)this["Outlook"]; }
            set { this["Outlook"] = value; }
        }

        /// <summary>
        /// Parallel to Ordner: entry i is "True" or "False" for folder i. The folder dialog adds
        /// and removes at the same index in all three lists.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue(leereListe)]
        public StringCollection VersionFlag
        {
            get { return (StringCollection)this["VersionFlag"]; }
            set { this["VersionFlag"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue(leereListe)]
        public StringCollection DeleteFlag
        {
            get { return (StringCollection)this["DeleteFlag"]; }
            set { this["DeleteFlag"] = value; }
        }
    }
}
