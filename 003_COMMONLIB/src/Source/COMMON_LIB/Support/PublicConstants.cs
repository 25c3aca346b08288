/*
 * Holds shared integer status codes and transaction type strings. SUCCESS/FAILURE and GOODR/ERRORR
 * reuse the values 0 and 1, so a code alone doesn't show which set it belongs to.
 */
namespace CommonLib.Support
{
    public static class PublicConstants
    {
        public const Int32 SUCCESS = 0;
        public const Int32 FAILURE = 1;

        public const Int32 GOODR = 0;
        public const Int32 ERRORR = 1;
        public const Int32 WARNINGR = 2;
        public const Int32 WAITING = 3;

        // EMVGEN Transaction Type
        public const string EMVGEN = "EMVGENERIC";
        public const string OFFLINE = "OFFLINE";
        public const string ONLINE = "ONLINE";
    }
}
