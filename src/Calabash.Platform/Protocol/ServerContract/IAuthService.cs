/*
 * Authentication contract working from a cookie dictionary: SetAuth takes the cookies with a
 * protocol context, and GetUser resolves a User asynchronously.
 */
using Calabash.Platform.Model;
using System.Collections.Generic;
using System.Threading.Tasks;


namespace Calabash.Platform.Protocol.ServerContract
{
    interface IAuthService
    {
        void SetAuth(IDictionary<string, string> cookies, IProtocolContext context);

        Task<User> GetUser(IDictionary<string, string> cookies);
    }
}
