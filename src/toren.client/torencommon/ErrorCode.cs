/*
 * Error kinds carried by torenresponse.errorcode and passed to Failed callbacks.
 */
namespace torencommon
{
    public enum ErrorCode
    {
        NONE,
        LOST_ACCOUNT,
        LOST_NOTIFICATION,
    }
}
