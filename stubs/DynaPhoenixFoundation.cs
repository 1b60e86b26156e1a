// Stand-in for the platform's DynaPhoenixFoundation library: the application object that
// TordezoFramework.PhoenixApplication hands out. No job calls a member of it.
namespace DynaPhoenixFoundation
{
    public class CPhoenixApp
    {
    }

    public class CPhoenixAppObjectClass
    {
        private static readonly CPhoenixApp _application = new CPhoenixApp();

        public CPhoenixApp PhoenixApplication
        {
            get { return _application; }
        }
    }
}
