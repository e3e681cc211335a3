/*
 * Checks the command-line arguments, asks the authorization service whether a user may use a
 * function and what data the user may see with it, and prints both, adding the authorization as
 * JSON when it carries conditions. The exit code is 1 for bad arguments, 2 when the platform
 * throws its coded exception, and 0 otherwise.
 */
using System;
using VALRELIO.Auth.Serialization;
using VALRELIO.Auth.Service;
using VALRELIO.Runtime.Common;

namespace VALRELIO.Auth.Example
{
    /// <summary>
    /// Tells whether a user may use a function and which data he may see with it.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            long id;
            // Only exactly two arguments whose first parses as a long get through; "42 F1" passes,
            // while "abc F1" prints the usage line. The service still receives the original string
            // args[0].
            if (args.Length != 2 || !long.TryParse(args[0], out id))
            {
                Console.WriteLine("usage: mono VALRELIO.Auth.Example.exe <user id> <function code>");
                return 1;
            }
            try
            {
                AuthOptService service = new AuthOptService("valrelio_org");
                Console.WriteLine("permission: " + service.GetUserOptPermission(args[0], args[1]));
                AuthorizeInfo info = service.GetUserAuthorizeInfo(args[0], args[1]);
                // A null authorization prints as NoPermission.
                Console.WriteLine("data: " + (info == null ? AuthorizeDataState.NoPermission : info.DataState));
                if (info != null && info.Conditions != null)
                    Console.WriteLine(JsonSerializer.ToJsonString(info));
                return 0;
            }
            catch (VALRELIOException e)
            {
                Console.WriteLine(e.Message);
                return 2;
            }
        }
    }
}
