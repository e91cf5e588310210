// Stand-in for the back end's cyvitix.documents package (no registry serves it).
namespace cyvitix.documents.Enums;

public enum NotificationType
{
    General,
    Message,
    Reminder
}
