// Stand-in for the MSN Messenger service, closed long ago: a plain server on loopback that speaks the line protocol
// of the MSNPSharp stand-in. It checks accounts, gives contact lists and prints each offline message it takes.
// dotnet run --project stubs/MsnServer -- <accounts file> [port]; each line of the file: account password contact ...
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MsnService
{
    public class MsnServer
    {
        Dictionary<string, string[]> _accounts = new Dictionary<string, string[]>();
        TextWriter _output;
        TcpListener _listener;

        public MsnServer(string[] accountLines, TextWriter output)
        {
            foreach (string line in accountLines)
            {
                string[] fields = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length > 1)
                {
                    _accounts[fields[0]] = fields;
                }
            }
            _output = TextWriter.Synchronized(output);
        }

        public int Start(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Task.Run(() =>
            {
                while (true)
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    Task.Run(() => Serve(client));
                }
            });
            return ((IPEndPoint)_listener.LocalEndpoint).Port;
        }

        void Serve(TcpClient client)
        {
            using (client)
            {
                StreamReader reader = new StreamReader(client.GetStream());
                StreamWriter writer = new StreamWriter(client.GetStream());
                writer.AutoFlush = true;
                string[] account = null;
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string[] words = line.Split(' ');
                    if (words[0] == "USR" && words.Length == 3)
                    {
                        if (_accounts.TryGetValue(words[1], out account) && account[1] == words[2])
                        {
                            _output.WriteLine(account[0] + " signed in");
                            writer.WriteLine("OK");
                        }
                        else
                        {
                            account = null;
                            writer.WriteLine("911");
                        }
                    }
                    else if (account != null && words[0] == "SYN")
                    {
                        writer.WriteLine("OK " + string.Join(" ", account, 2, account.Length - 2));
                    }
                    else if (account != null && words[0] == "MSG" && words.Length == 3)
                    {
                        _output.WriteLine("to {0} from {1}: {2}", words[1], account[0], Encoding.UTF8.GetString(Convert.FromBase64String(words[2])));
                        writer.WriteLine("OK");
                    }
                    else if (account != null && words[0] == "OUT")
                    {
                        _output.WriteLine(account[0] + " signed out");
                        writer.WriteLine("OK");
                        return;
                    }
                    else
                    {
                        writer.WriteLine("200");
                    }
                }
            }
        }

        static void Main(string[] args)
        {
            int port = new MsnServer(File.ReadAllLines(args[0]), Console.Out).Start(args.Length > 1 ? int.Parse(args[1]) : 1863);
            Console.WriteLine("MSN server stand-in listening on 127.0.0.1:" + port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
