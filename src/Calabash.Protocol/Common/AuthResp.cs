/*
 * Response message in the common group carrying a single string field, cid.
 */
namespace Calabash.Protocol.Common
{
    public class AuthResp : CommonRespMessage
    {
        public string cid;
    }
}
