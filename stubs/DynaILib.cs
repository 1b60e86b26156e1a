// Stand-in for the platform's DynaILib library: the add-on interfaces and the CUtils utility
// object.
using System;
using System.Collections;
using DynaAddon;
using DynaDataLib;
using VBA;

namespace DynaILib
{
    public interface IAddonIdentification
    {
        string ID { get; }
        string Name { get; }
        string Version { get; }
    }

    public interface IAddon
    {
        IAddonIdentification Identification { get; }

        /// <summary>Writes the add-on into the database that InstalledAddons was read from.</summary>
        bool Install(IAddons InstalledAddons, object Progress);
    }

    public interface IAddons : IEnumerable
    {
        int Count { get; }
    }

    public interface CUtils
    {
        IAddons GetInstalledAddons(CConnection Connection);
        VbMsgBoxResult ShowMessage(string Prompt, VbMsgBoxStyle Buttons, string Title);
    }

    public class CUtilsClass : CUtils
    {
        /// <summary>The add-ons installed in the connection's database.</summary>
        public IAddons GetInstalledAddons(CConnection Connection)
        {
            return new Addons(Connection);
        }

        /// <summary>
        /// A console message box: prints the title and the prompt and answers vbOK, as the
        /// stand-in asks no other question.
        /// </summary>
        public VbMsgBoxResult ShowMessage(string Prompt, VbMsgBoxStyle Buttons, string Title)
        {
            Console.WriteLine(Title);
            Console.WriteLine(Prompt);
            return VbMsgBoxResult.vbOK;
        }
    }
}
