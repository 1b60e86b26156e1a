// Stand-in for the platform's Tordezo.Foundation library: the application instance, its
// initialization, its database and its languages.
using System.Globalization;
using System.Xml;
using DynaDataLib;
using DynaDBMngmt;
using DynaFoundation;

namespace Tordezo.Foundation
{
    public static class Instances
    {
        public static Application Application { get; } = new Application();
    }

    public class Application
    {
        internal Application()
        {
            Database = new Database(AppObject);
        }

        public CAppObject AppObject { get; } = new CAppObject();

        public Database Database { get; }

        public Languages Languages { get; } = new Languages();

        /// <summary>
        /// Keeps the handler that the platform's prompts and errors go to. ParentWindow is the
        /// window the platform's dialogs belong to; the console stand-in shows none.
        /// </summary>
        public void InitializeFramework(IEventHandler EventHandler, int ParentWindow)
        {
            AppObject.EventHandler = EventHandler;
            AppObject.IsFrameworkInitialized = true;
        }
    }

    public class Database
    {
        private readonly CAppObject _app;

        internal Database(CAppObject app)
        {
            _app = app;
        }

        /// <summary>The same open connection as AppObject.Database.Connection, null when none is open.</summary>
        public CConnection Connection
        {
            get { return DatabaseObject.Connection; }
        }

        public CDatabase DatabaseObject
        {
            get { return _app.Database; }
        }

        public void CloseDatabase()
        {
            DatabaseObject.Close();
        }
    }

    public class Languages
    {
        public string DisplayCulture
        {
            get { return CultureInfo.CurrentUICulture.Name; }
        }

        /// <summary>
        /// XML holds Text elements with a Culture attribute. Gives the text for Culture, else the
        /// first text, else an empty string.
        /// </summary>
        public string GetLangFromXML(string XML, string Culture)
        {
            XmlDocument document = new XmlDocument();
            document.LoadXml(XML);
            XmlNodeList texts = document.SelectNodes("//Text");
            foreach (XmlElement text in texts)
                if (text.GetAttribute("Culture") == Culture)
                    return text.InnerText;
            return texts.Count > 0 ? texts[0].InnerText : string.Empty;
        }
    }
}
