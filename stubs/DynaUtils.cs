// Stand-in for the platform's DynaUtils library: reading an add-on (.sxm) file. The stand-in's
// .sxm format is UTF-8 XML: <Addon ID="{guid}" Name="..." Version="1.2.0"/>.
using System.IO;
using System.Xml;
using DynaAddon;
using DynaILib;

namespace DynaUtils
{
    public static class Utils
    {
        /// <summary>Throws, with a message, when Data is not an add-on.</summary>
        public static IAddon GetAddonFromData(byte[] Data)
        {
            XmlDocument document = new XmlDocument();
            using (MemoryStream stream = new MemoryStream(Data))
                document.Load(stream);
            XmlElement root = document.DocumentElement;
            if (root.Name != "Addon" || string.IsNullOrEmpty(root.GetAttribute("ID")))
                throw new InvalidDataException("the data is not an add-on: an Addon element with an ID is expected");
            return new Addon(new AddonIdentification(root.GetAttribute("ID"), root.GetAttribute("Name"), root.GetAttribute("Version")));
        }
    }
}
