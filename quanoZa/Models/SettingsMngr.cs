/*
 * Loads every stored setting into memory when constructed. Reads and writes by name go through
 * that list, and changed rows are written back through App.Database.
 */
namespace quanoZa.Models
{
    using System.Collections.Generic;
    using System.Linq;

    using quanoZa.DB;

    public class SettingsMngr
    {
        #region Fields

        /// <summary>
        /// Cache LocalSettings
        /// </summary>
        private List<Settings> _settings;

        #endregion

        #region Constructors and Destructors

        public SettingsMngr()
        {
            this._settings = App.Database.GetSettingsAll();
        }

        #endregion

        #region Public Methods and Operators

        public string Get(string name)
        {
            // First throws InvalidOperationException when no setting has the name; with duplicate
            // names the first one wins.
            return this._settings.Where(i => i.Name == name).First().Value;
        }

        public void Save(string name, string value)
        {
            var item = this._settings.Where(i => i.Name == name).First();
            item.Value = value;

            App.Database.SaveSettings(item);
        }

        public void Clear()
        {
            // Blanks the cached values, except the push device token, before the table is cleared.
            // Later Get calls then return empty strings rather than the old values.
            foreach (var item in this._settings.Where(s => s.Name != "PushDeviceToken")) // Keep this id for incoming registrations
            {
                item.Value = string.Empty;
            }

            App.Database.ClearSettings();
        }

        #endregion
    }

}
