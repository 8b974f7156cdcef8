/*
 * Holds the zero return code that marks a call as succeeded.
 */
namespace MilPattern
{
    public static class Result
    {
        public const int Succeeded = 0;
    }
}
