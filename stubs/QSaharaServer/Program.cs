// Stand-in for QSaharaServer.exe, which sends the programmer to a phone over USB with the
// Sahara protocol. No phone exists here: this program checks that the programmer file exists
// and prints that it was sent. The first line echoes the arguments; failure prints why and
// exits 1.
using System;
using System.IO;

namespace QSaharaServerStub
{
    class Program
    {
        static int Main(string[] args)
        {
            Console.WriteLine("QSaharaServer.exe " + string.Join(" ", args));
            string port = "";
            string image = "";
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "-p")
                    port = args[i + 1];
                else if (args[i] == "-s")
                    image = args[i + 1].Trim('"');
            }

            if (port == "")
            {
                Console.WriteLine("ERROR: No port given (-p)");
                return 1;
            }
            int colon = image.IndexOf(':');
            if (colon < 0)
            {
                Console.WriteLine("ERROR: No image given (-s <id>:<path>)");
                return 1;
            }
            string path = image.Substring(colon + 1);
            if (!File.Exists(path))
            {
                Console.WriteLine("ERROR: Programmer not found: " + path);
                return 1;
            }

            Console.WriteLine("Sent " + path + " (" + new FileInfo(path).Length + " bytes) as image " + image.Substring(0, colon) + " on " + port);
            return 0;
        }
    }
}
