/*
 * Loads a key=value config file named by the --config switch, then repeatedly posts a JSON-RPC
 * runAll call to the configured url with an ApplicationToken authorization header. Main keeps
 * calling _runAll while it returns 1, so the server's result decides when the loop stops. Any
 * exception from the switches, the file, the HTTP exchange or the response checks is printed, and
 * the process exits with code 1. The static _verbose flag is set once from the switches before any
 * request, and it decides whether _log echoes each request and response.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

namespace TaskManager
{
    class Program
    {
        private static bool _verbose = false;

        static void Main(string[] args)
        {
            try
            {
                Hashtable commandOptions = _parseCommandOptions(args);
                // A missing --config prints usage and exits with code 0, the same as --help.
                if (commandOptions.Contains("help") || (!commandOptions.Contains("config"))) {
                    _showUsageAndExit();
                }
                if (commandOptions.Contains("verbose")) {
                    _verbose = true;
                }

                Hashtable configOptions = _parseConfigOptions((string)commandOptions["config"]);
                // The loop body is empty because each call does a full request and response; a
                // result of 0, or any number other than 1, ends the loop.
                while(1 == _runAll((string)configOptions["url"], (string)configOptions["authToken"])) {}
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                Environment.Exit(1);
            }
        }

        private static void _showUsageAndExit()
        {
            Console.WriteLine("Usage: run-all.exe [--verbose] [--help] --config path\\to\\config\\file");
            Environment.Exit(0);
        }

        private static Hashtable _parseCommandOptions(string[] args)
        {
            Hashtable commandOptions = new Hashtable();
            for (int i = 0; i < args.Length; ++i)
            {
                switch (args[i])
                {
                    case "--help":
                        commandOptions.Add("help", null);
                        break;
                    case "--verbose":
                        commandOptions.Add("verbose", null);
                        break;
                    case "--config":
                        // The path is taken from the next argument; if --config is the last
                        // argument, the index runs past the array and throws. A repeated switch
                        // makes Hashtable.Add throw on the duplicate key.
                        commandOptions.Add("config", args[++i]);
                        break;
                    default:
                        break;
                }
            }

            return commandOptions;
        }

        private static Hashtable _parseConfigOptions(string config)
        {
            Hashtable configOptions = new Hashtable();
            StreamReader reader = new StreamReader(config);
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                // The line is split at the first '=', so values may contain '='. For example,
                // token = "ab=c" gives key "token" and value ab=c once spaces and quotes are
                // trimmed. Lines without '=' are skipped, and a repeated key throws.
                int index = line.IndexOf('=');
                if (0 <= index)
                {
                    string key = line.Substring(0, index).Trim();
                    string val = line.Substring(++index).Trim(' ', '"');
                    configOptions.Add(key, val);
                }
            }
            reader.Close();

            return configOptions;
        }

        /// <summary>
        /// The process-wide certificate callback is set again on every call and accepts a
        /// certificate only when it has no SSL policy errors. The method returns the numeric result
        /// of the JSON-RPC reply.
        /// </summary>
        private static int _runAll(String url, String authToken)
        {
            //
            // Accept remote certificate only when it validates
            //
            ServicePointManager.ServerCertificateValidationCallback = 
                (new RemoteCertificateValidationCallback(
                    delegate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
                    { return sslPolicyErrors == SslPolicyErrors.None; }
                )
            );

            //
            // Create json request
            //
            const string jsonRequest = "{"
                + "\"jsonrpc\":\"2.0\","
                + "\"method\":\"runAll\","
                + "\"params\":[],"
                + "\"id\":null"
                + "}";
            _log("Json request: " + jsonRequest);

            ASCIIEncoding encoder = new ASCIIEncoding();
            // ASCII encoding gives one byte per character, so data.Length is the exact body size
            // set as ContentLength below.
            byte[] data = encoder.GetBytes(jsonRequest);

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = "application/json";
            req.ContentLength = data.Length;
            req.Headers.Add("Authorization", "ApplicationToken " + authToken);

            Stream stream = req.GetRequestStream();
            stream.Write(data, 0, data.Length);
            stream.Close();

            //
            // Get response
            //
            HttpWebResponse res = (HttpWebResponse)req.GetResponse();
            Stream resStream = res.GetResponseStream();
            StreamReader streamReader = new StreamReader(resStream);
            string jsonResponse = streamReader.ReadToEnd();
            streamReader.Close();
            resStream.Close();
            res.Close();
            _log("Json response: " + jsonResponse);

            //
            // Look for possible error in response
            //
            Regex errorRegex = new Regex(@"""error"":(null|\{)");
            // A reply with no "error" member holding null or an object is treated as invalid.
            Match errorMatch = errorRegex.Match(jsonResponse);
            if (!errorMatch.Success) {
                throw new Exception("Invalid response: " + jsonResponse);
            }

            // Group 1 is either "null" or "{", so anything but null means the server reported an
            // error object.
            string error = errorMatch.Groups[1].Value;
            if ("null" != error) {
                throw new Exception("Failed to run tasks: " + jsonResponse);
            }

            //
            // Look for whether there is more jobs/tasks to be processed
            // return value of 1 means "there is more" and 0 means otherwise
            //
            Regex resultRegex = new Regex(@"""result"":(\d+)");
            // Only the first "result" followed by digits is used. For example, "result":1 returns
            // 1 and Main calls again. A quoted or negative result does not match and throws, and
            // too many digits make Int32.Parse throw.
            Match resultMatch = resultRegex.Match(jsonResponse);
            if (!resultMatch.Success) {
                throw new Exception("Invalid response: " + jsonResponse);
            }

            return Int32.Parse(resultMatch.Groups[1].Value);
        }

        private static void _log(string message)
        {
            // Messages are dropped unless --verbose was given.
            if (_verbose)
                Console.WriteLine(message);
        }
    }
}
