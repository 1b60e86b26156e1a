// Stand-in for the platform's Tordezo.Extensibility.Packages library: reading a package (.pkg)
// file and applying its components to a database. The stand-in's .pkg format is XML:
// <Package Version="1.0" Signature="...">, a Name element of <Text Culture="..."> elements, and
// a tree of <Component Type="..." Description="..." InstallPath="..."> elements. Each installed
// component is a row of the PackageComponents table.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using DynaDataLib;
using Microsoft.Data.Sqlite;

namespace Tordezo.Extensibility.Packages
{
    public class Package
    {
        public delegate void ComponentProgressDelegate(Component.Component component, int percent);

        public event ComponentProgressDelegate ComponentProgress;

        /// <summary>Throws, with a message, when the file is not a package.</summary>
        public Package(string FileName)
        {
            XmlDocument document = new XmlDocument();
            document.Load(FileName);
            XmlElement root = document.DocumentElement;
            if (root.Name != "Package")
                throw new InvalidDataException("the file is not a package: a Package element is expected");
            XmlElement name = root["Name"];
            Name = name == null ? string.Empty : name.OuterXml;
            Version = root.GetAttribute("Version");
            Signed = !string.IsNullOrEmpty(root.GetAttribute("Signature"));
            Components = new Component.Components(root);
        }

        /// <summary>The Name element's XML, for Languages.GetLangFromXML.</summary>
        public string Name { get; }
        public string Version { get; }
        public bool Signed { get; }
        public Component.Components Components { get; }

        /// <summary>
        /// Applies each component's Action, depth first: caInstall writes its row, caUninstall
        /// deletes it, caNone does nothing. False when a database write fails.
        /// </summary>
        public bool ProcessComponents(CConnection Connection)
        {
            try
            {
                Process(Components, Connection);
                return true;
            }
            catch (SqliteException)
            {
                return false;
            }
        }

        private void Process(Component.Components components, CConnection connection)
        {
            foreach (Component.Component component in components)
            {
                if (component.Action != Component.ComponentAction.caNone)
                {
                    ComponentProgress?.Invoke(component, 0);
                    SqliteCommand command = component.Action == Component.ComponentAction.caInstall
                        ? connection.Command("INSERT OR REPLACE INTO PackageComponents (Description, Type, InstallPath) VALUES (@p0, @p1, @p2)", component.Description, component.Type.ToString().Substring(2), component.InstallPath)
                        : connection.Command("DELETE FROM PackageComponents WHERE Description = @p0", component.Description);
                    using (command)
                        command.ExecuteNonQuery();
                    ComponentProgress?.Invoke(component, 100);
                }
                Process(component.SubComponents, connection);
            }
        }
    }
}

namespace Tordezo.Extensibility.Packages.Component
{
    public enum ComponentAction
    {
        caNone,
        caInstall,
        caUninstall,
    }

    public class Component
    {
        public enum ComponentType
        {
            ctAddon,
            ctAutotask,
            ctBinary,
            ctBootstrap,
            ctOutlook,
            ctRecord,
        }

        internal Component(XmlElement element)
        {
            ComponentType type;
            if (!Enum.TryParse("ct" + element.GetAttribute("Type"), out type))
                throw new InvalidDataException("unknown component type '" + element.GetAttribute("Type") + "'");
            Type = type;
            Description = element.GetAttribute("Description");
            InstallPath = element.GetAttribute("InstallPath");
            SubComponents = new Components(element);
        }

        public ComponentType Type { get; }
        public string Description { get; }
        public string InstallPath { get; set; }
        public ComponentAction Action { get; set; }
        public Components SubComponents { get; }
    }

    /// <summary>The Component elements directly below one element.</summary>
    public class Components : List<Component>
    {
        internal Components(XmlElement parent)
        {
            foreach (XmlElement child in parent.SelectNodes("Component"))
                Add(new Component(child));
        }
    }
}
