// Stand-in for the platform's DynaFoundation library: the event handler interfaces through which
// the platform sends its prompts and errors, and the application object.
using DynaDBMngmt;
using VBA;

namespace DynaFoundation
{
    public enum ErrorActionEnum
    {
        eaAbortAll,
    }

    public interface _IEventHandler
    {
        ErrorActionEnum HandleError(int ErrorNumber, string ErrorDescription, string Project, string Module, string Procedure, int ErrorLine);
        VbMsgBoxResult HandleMessage(string Prompt, VbMsgBoxStyle Buttons, string Title, string MessageGUID);
    }

    public interface IEventHandler : _IEventHandler
    {
    }

    public class CAppObject
    {
        internal CAppObject()
        {
            Database = new CDatabase(this);
        }

        public bool IsFrameworkInitialized { get; internal set; }

        public CDatabase Database { get; }

        /// <summary>The handler given at initialization; the platform's prompts and errors go to it.</summary>
        internal IEventHandler EventHandler { get; set; }
    }
}
