/*
 * Result carried by every command; NoResult means no reply yet.
 */
namespace Obtanix.ServiceToolApi {
    public enum ResultCode {
        Successful = 0,
        NoResult = 255,
        CommandNotSupported = 126,
        CommandFailed = 127
    }
}
