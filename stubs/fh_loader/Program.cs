// Stand-in for fh_loader.exe, the Firehose loader that sends a build to a phone over USB.
// No phone exists here: this program checks the files it is given, prints what it would send,
// and writes digest-per-file lists computed from the build files (the stand-in's phone holds
// what the build holds). The first line echoes the arguments; failure prints why and exits 1.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Xml;

namespace FhLoaderStub
{
    class Program
    {
        static Dictionary<string, string> options = new Dictionary<string, string>();

        static int Main(string[] args)
        {
            Console.WriteLine("fh_loader.exe " + string.Join(" ", args));
            try
            {
                foreach (string arg in args)
                {
                    int equals = arg.IndexOf('=');
                    if (equals < 0)
                        options[arg] = "";
                    else
                        options[arg.Substring(0, equals)] = arg.Substring(equals + 1).Trim('"');
                }
                Run();
                Console.WriteLine("All finished successfully");
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine("ERROR: " + e.Message);
                return 1;
            }
        }

        static string Get(string name)
        {
            string value;
            return options.TryGetValue(name, out value) ? value : "";
        }

        static bool Has(string name)
        {
            return options.ContainsKey(name);
        }

        // A bare name is looked up in --search_path; a rooted path is used as it is.
        static string Find(string name)
        {
            string path = Path.Combine(Get("--search_path"), name);
            if (!File.Exists(path))
                throw new Exception("File not found: " + path);
            return path;
        }

        static void Run()
        {
            if (Has("--simulate"))
                Console.WriteLine("Simulating: nothing is sent to a phone");
            else if (Get("--port") != "")
                Console.WriteLine("Talking to the phone on port " + Get("--port"));
            else if (!Has("--flattenbuildto"))
                throw new Exception("No --port given");

            if (Has("--nop"))
                Console.WriteLine("Sent NOP, the phone answered");

            if (Get("--sendimage") != "")
            {
                string image = Find(Get("--sendimage"));
                Console.WriteLine("Sent " + image + " (" + new FileInfo(image).Length + " bytes) at sector " + Get("--start_sector"));
            }

            if (Get("--sendxml") != "")
                SendXml();

            if (Get("--contentsxml") != "")
            {
                string contents = Find(Get("--contentsxml"));
                Console.WriteLine("Read " + contents + " for flavor '" + Get("--flavor") + "'");
                if (Get("--flattenbuildto") != "")
                {
                    string target = Get("--flattenbuildto");
                    Directory.CreateDirectory(target);
                    // Only contents.xml itself is copied into the target folder. The real
                    // fh_loader flattens a meta-build by also copying the build's image and XML
                    // files there.
                    File.Copy(contents, Path.Combine(target, Path.GetFileName(contents)), true);
                    Console.WriteLine("Flattened the build to " + target);
                }
                else
                {
                    Console.WriteLine("Sent the build described by " + contents);
                }
            }

            if (Get("--setactivepartition") != "")
                Console.WriteLine("Set partition " + Get("--setactivepartition") + " active");

            if (Has("--reset"))
                Console.WriteLine("Reset the phone");
        }

        static void SendXml()
        {
            List<string> digests = new List<string>();
            string action = "Sent ";
            if (Has("--simulate"))
                action = "Checked ";
            else if (Has("--convertprogram2read"))
                action = "Read back ";

            foreach (string xmlName in Get("--sendxml").Split(','))
            {
                string xmlPath = Find(xmlName);
                Console.WriteLine("Processing " + xmlPath);
                XmlDocument xml = new XmlDocument();
                xml.Load(xmlPath);
                foreach (XmlElement program in xml.GetElementsByTagName("program"))
                {
                    string fileName = program.GetAttribute("filename");
                    if (fileName == "")
                        continue;
                    string filePath = Find(fileName);
                    string sector = program.GetAttribute("start_sector");
                    // With --convertprogram2read only the printed verb changes and nothing is
                    // read. The real fh_loader turns each program entry into a read of the same
                    // sectors.
                    Console.WriteLine(action + fileName + " (" + new FileInfo(filePath).Length + " bytes) at sector " + sector);
                    if (Get("--digestsperfilename") != "")
                        digests.Add("'" + fileName + "'(" + sector + ") " + Sha256(filePath));
                }
            }

            if (Get("--digestsperfilename") != "")
            {
                File.WriteAllLines(Get("--digestsperfilename"), digests);
                Console.WriteLine("Wrote " + digests.Count + " digests to " + Get("--digestsperfilename"));
            }
        }

        static string Sha256(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
            }
        }
    }
}
