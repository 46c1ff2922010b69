/*
 * Holds one parsed terminal reply, with Valid set only when parsing reached the end, and maps its
 * response code to a display message.
 */
namespace ValdaLor.Classes
{
    public struct NovinPosResponse
    {
        public bool Valid;
        public string TerminalId;
        public string Rnn;
        public string Stan;
        public string BatchNumber;
        public string Pan;
        public int ResponseType;
        public int ResponseCode;
        public string Time;

        public string ResponseText
        {
            get
            {
                // Codes 1 and 92 have their own texts; 99 and every other code, including 0 when
                // no code was parsed, share one text.
                switch (ResponseCode)
                {
                    case 92:
                        return "فشار کارت در دستگاه صحیح نبوده است";
                    case 1:
                        return "تراکنش تایید شده";
                    case 99:
                        return "عملیات با شکست روبور شده است";

                    default:
                        return "عملیات با شکست روبور شده است";
                }
            }
        }
    }
}
