using System;
using System.Security.Cryptography;
using System.Text;
using Melsania;

namespace installer
{
    /// <summary>
    /// Lives in the installer's namespace: C# allows no class named Melsania.AppDomainUtils
    /// beside the namespace of that name.
    /// </summary>
    public class AppDomainUtils
    {
        /// <summary>
        /// A stable id of this computer and user: the MD5 of the machine and user names.
        /// </summary>
        public static string GetCuid()
        {
            using (var md5 = MD5.Create())
            {
                var computerUser = Environment.MachineName + "\\" + Environment.UserName;
                return HashUtils.GetMD5StringHash(md5.ComputeHash(Encoding.UTF8.GetBytes(computerUser)));
            }
        }
    }
}
