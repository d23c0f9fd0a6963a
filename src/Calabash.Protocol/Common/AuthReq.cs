/*
 * Request message in the common group carrying two string fields, pid and vid.
 */
namespace Calabash.Protocol.Common
{
    public class AuthReq : CommonReqMessage
    {
        public string pid;
        public string vid;
    }
}
