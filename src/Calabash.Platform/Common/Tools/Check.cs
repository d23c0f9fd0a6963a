using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Calabash.Platform.Common.Tools
{
    internal static class Check
    {
        /// <summary>
        /// This machine's id: /etc/machine-id where it exists, else a Guid made from the MD5 of the
        /// machine name; the same from run to run.
        /// </summary>
        internal static string getGuid()
        {
            string file = "/etc/machine-id";
            string id = File.Exists(file) ? File.ReadAllText(file).Trim() : string.Empty;
            if (id.Length == 32) return new Guid(id).ToString();
            return new Guid(MD5.HashData(Encoding.UTF8.GetBytes(Environment.MachineName))).ToString();
        }
    }
}
