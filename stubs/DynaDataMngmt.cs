// Stand-in for the platform's DynaDataMngmt library: the login handed to OpenDatabase. The
// stand-in keeps no users, so the login is taken as given.
namespace DynaDataMngmt
{
    public enum UserTypeEnum
    {
        utAdministrator,
    }

    public interface CLoginInfo
    {
        UserTypeEnum UserType { get; set; }
        string UserName { get; set; }
        bool PasswordIsHashed { get; set; }
        string Password { get; set; }
    }

    public class CLoginInfoClass : CLoginInfo
    {
        public UserTypeEnum UserType { get; set; }
        public string UserName { get; set; }
        public bool PasswordIsHashed { get; set; }
        public string Password { get; set; }
    }
}
