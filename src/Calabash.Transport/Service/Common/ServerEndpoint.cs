/*
 * Base type holding only a public Name and Description field.
 */
using Calabash.Transport.Interface;
using System;

namespace Calabash.Transport.Service.Common
{
    internal abstract class ServerEndpoint
    {
        public String Name;
        public String Description;
    }
}
