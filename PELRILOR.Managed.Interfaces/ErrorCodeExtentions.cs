/*
 * Adds extension methods that test an ErrorCode against SUCCESS; every other value counts as a
 * failure.
 */
namespace PELRILOR.Managed.Interfaces
{
    public static class ErrorCodeExtentions
    {
        public static bool IsSuccess(this ErrorCode errorCode)
        {
            return errorCode == ErrorCode.SUCCESS;
        }

        public static bool IsFailure(this ErrorCode errorCode)
        {
            return errorCode != ErrorCode.SUCCESS;
        }
    }
}
