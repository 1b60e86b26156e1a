// Stand-in for the VBA library: the message box enums that the platform's event handlers use.
namespace VBA
{
    public enum VbMsgBoxResult
    {
        vbOK = 1,
        vbYes = 6,
        vbNo = 7,
    }

    public enum VbMsgBoxStyle
    {
        vbYesNo = 4,
    }
}
