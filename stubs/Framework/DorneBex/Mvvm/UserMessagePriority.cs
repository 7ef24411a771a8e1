// Stand-in for the maker's message priority (DorneBex.Mvvm.Notification.UserMessagePriority): how prominently a
// posted message is shown.
namespace DorneBex.Mvvm.Notification
{
    public enum UserMessagePriority
    {
        Info,
        Warning,
        Error
    }
}
