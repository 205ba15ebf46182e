// Stand-in licence server that always refuses; for tests and local runs only.
using System;
using System.Threading;

namespace LicenseServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : LicenseServerStub.FreePort();
            using (var server = new LicenseServerStub(port))
            {
                Console.WriteLine("Refusing licence server on " + server.Url);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
