/*
 * Response payload carrying a byte array result, null by default.
 */
namespace MobileKasseReports.Classes
{
    public class ResponseMessage
    {
        public byte[] Result { get; set; } = null;

    }
}
