/*
 * Reads a gateway reply kept in RawResponse: GetTrxnResp walks its fields to the response code,
 * and ResponseText turns a numeric code into a Persian message. ConnectionMode names the two
 * transports, Ethernet and COM port.
 */
namespace Payment.Gateway
{
    internal partial class GatewayClient
    {
        public enum ConnectionMode
        {
            Ethernet,
            COMPort
        }

        public class Response
        {
            public string RawResponse { get; set; }

            // The reply comes in the framing of BuildRequest: 4-digit length, "EF", 3-digit length,
            // then fields of a 2-character key, a 3-digit length and the value; "39" is the response code.
            public string GetTrxnResp()
            {
                string text = RawResponse ?? "";
                // Index 9 skips the 4-digit length, "EF" and the 3-digit length. For
                // "0012EF0073900251", the field at 9 has key "39", length 002 and value "51", so
                // "51" is returned.
                int index = 9;
                int length;
                // The loop stops and returns "" in three cases: a field header shorter than 5
                // characters, a length that is not a number, or a value that runs past the end. So
                // a null or cut-short reply gives "" rather than an exception.
                while (index + 5 <= text.Length && int.TryParse(text.Substring(index + 2, 3), out length) && index + 5 + length <= text.Length)
                {
                    if (text.Substring(index, 2) == "39")
                    {
                        return text.Substring(index + 5, length);
                    }
                    index += 5 + length;
                }
                return "";
            }

            public string ResponseText(int code)
            {
                switch (code)
                {
                    case 0:
                        return "تراکنش موفق";
                    case 13:
                        return "مبلغ نامعتبر است";
                    case 51:
                        return "موجودی کافی نیست";
                    case 55:
                        return "رمز کارت نادرست است";
                    default:
                        return "تراکنش ناموفق، کد " + code;
                }
            }
        }
    }
}
