// Stand-in for the platform's DynaAddon library: the classes behind IAddon and IAddons. Installed
// add-ons are rows of the Addons table.
using System.Collections;
using System.Collections.Generic;
using DynaDataLib;
using DynaILib;
using Microsoft.Data.Sqlite;

namespace DynaAddon
{
    public class AddonIdentification : IAddonIdentification
    {
        internal AddonIdentification(string id, string name, string version)
        {
            ID = id;
            Name = name;
            Version = version;
        }

        public string ID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public class Addon : IAddon
    {
        internal Addon(IAddonIdentification identification)
        {
            Identification = identification;
        }

        public IAddonIdentification Identification { get; }

        /// <summary>Replaces the row with the same ID in the database of InstalledAddons.</summary>
        public bool Install(IAddons InstalledAddons, object Progress)
        {
            using (SqliteCommand command = ((Addons)InstalledAddons).Connection.Command("INSERT OR REPLACE INTO Addons (ID, Name, Version) VALUES (@p0, @p1, @p2)", Identification.ID, Identification.Name, Identification.Version))
                command.ExecuteNonQuery();
            return true;
        }
    }

    public class Addons : IAddons
    {
        private readonly List<IAddon> _addons = new List<IAddon>();

        internal Addons(CConnection connection)
        {
            Connection = connection;
            using (SqliteCommand command = connection.Command("SELECT ID, Name, Version FROM Addons ORDER BY Name"))
            using (SqliteDataReader reader = command.ExecuteReader())
                while (reader.Read())
                    _addons.Add(new Addon(new AddonIdentification(reader.GetString(0), reader.GetString(1), reader.GetString(2))));
        }

        internal CConnection Connection { get; }

        public int Count
        {
            get { return _addons.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return _addons.GetEnumerator();
        }
    }
}
