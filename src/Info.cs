/*
 * Declares the three-way database update policy (ask, yes, no) and the five outcomes of comparing
 * an add-on with what a database already has installed.
 */
namespace Tordezo.Tools.NetworkUtils
{
    static class Info
    {
        internal enum DBUpdateEnum
        {
            dbuAsk = 0,
            dbuYes = 1,
            dbuNo = 2,
        }

        internal enum AddonStateEnum
        {
            asUnknown = 0,
            asNotInstalled = 1,
            asInstalledSameVersion = 2,
            asInstalledLowerVersion = 3,
            asInstalledHigherVersion = 4,
        }
    }
}
