// Stand-in for the MSNPSharp MSN client library, which NuGet does not serve: only the members MessengerFacade calls.
// Its line protocol, shared with stubs/MsnServer: USR account password, SYN, MSG contact base64-text and OUT, each
// answered by OK (with the contacts for SYN) or an error code, 911 for a wrong account or password.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace MSNPSharp
{
    public enum ProxyType { Socks4, Socks5 }

    public enum MPOP { KeepOnline }

    public static class Settings
    {
        public static string SavePath { get; set; }
    }

    public class ExceptionEventArgs : EventArgs
    {
        public ExceptionEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; private set; }
    }

    public class MSNErrorEventArgs : EventArgs
    {
        public MSNErrorEventArgs(int msnError)
        {
            MSNError = msnError;
        }

        public int MSNError { get; private set; }
    }

    public class ConnectivitySettings
    {
        public ConnectivitySettings()
        {
            Port = 1863;
        }

        public string Host { get; set; }
        public int Port { get; set; }
        public string ProxyHost { get; set; }
        public string ProxyUsername { get; set; }
        public string ProxyPassword { get; set; }
        public ProxyType ProxyType { get; set; }
    }

    public class Credentials
    {
        public string Account { get; set; }
        public string Password { get; set; }
    }

    public class TextMessage
    {
        public TextMessage(string text)
        {
            Text = text;
        }

        public string Text { get; private set; }
    }

    public class Contact
    {
        public Contact(string mail)
        {
            Mail = mail;
        }

        public string Mail { get; private set; }
    }

    public class Owner : Contact
    {
        NSMessageHandler _nameserver;

        internal Owner(NSMessageHandler nameserver, string mail) : base(mail)
        {
            _nameserver = nameserver;
            MachineGuid = Guid.NewGuid();
        }

        public string EpName { get; set; }
        public MPOP MPOPMode { get; set; }
        public Guid MachineGuid { get; private set; }

        /// <summary>
        /// The machine Guid is ignored in this stub and the whole sign-in is closed; in MSNPSharp,
        /// SignoutFrom signs out only the endpoint with that Guid.
        /// </summary>
        public void SignoutFrom(Guid machineGuid)
        {
            _nameserver.SignOut();
        }

        public void SignoutFromEverywhere()
        {
            _nameserver.SignOut();
        }
    }

    public class ContactList
    {
        Dictionary<string, Contact> _contacts = new Dictionary<string, Contact>(StringComparer.OrdinalIgnoreCase);

        public Owner Owner { get; internal set; }

        public Contact GetContact(string account)
        {
            Contact contact;
            _contacts.TryGetValue(account, out contact);
            return contact;
        }

        internal void Add(string account)
        {
            _contacts[account] = new Contact(account);
        }
    }

    public class OIMService
    {
        NSMessageHandler _nameserver;

        internal OIMService(NSMessageHandler nameserver)
        {
            _nameserver = nameserver;
        }

        public void SendOIMMessage(Contact contact, TextMessage message)
        {
            _nameserver.Send("MSG " + contact.Mail + " " + Convert.ToBase64String(Encoding.UTF8.GetBytes(message.Text)));
        }
    }

    public class NSMessageHandler
    {
        Messenger _messenger;
        TcpClient _client;
        StreamReader _reader;
        StreamWriter _writer;

        internal NSMessageHandler(Messenger messenger)
        {
            _messenger = messenger;
        }

        public bool BotMode { get; set; }
        public bool AutoSynchronize { get; set; }

        public event EventHandler<EventArgs> SignedIn;
        public event EventHandler<ExceptionEventArgs> AuthenticationError;
        public event EventHandler<MSNErrorEventArgs> ServerErrorReceived;
        public event EventHandler<ExceptionEventArgs> ExceptionOccurred;

        internal void SignIn()
        {
            try
            {
                ConnectivitySettings settings = _messenger.ConnectivitySettings;
                _client = string.IsNullOrEmpty(settings.ProxyHost) ? new TcpClient(settings.Host, settings.Port) : ConnectThroughProxy(settings);
                _reader = new StreamReader(_client.GetStream());
                _writer = new StreamWriter(_client.GetStream());
                _writer.AutoFlush = true;

                Credentials credentials = _messenger.Credentials;
                string reply = Send("USR " + credentials.Account + " " + credentials.Password);
                if (reply != "OK")
                {
                    _client.Close();
                    if (reply == "911")
                    {
                        AuthenticationError(this, new ExceptionEventArgs(new UnauthorizedAccessException("Incorrect account or password.")));
                    }
                    else
                    {
                        ServerErrorReceived(this, new MSNErrorEventArgs(int.Parse(reply)));
                    }
                    return;
                }

                _messenger.ContactList.Owner = new Owner(this, credentials.Account);
                if (AutoSynchronize)
                {
                    string[] contacts = Send("SYN").Split(' ').Skip(1).ToArray();
                    foreach (string contact in contacts)
                    {
                        _messenger.ContactList.Add(contact);
                    }
                    File.WriteAllLines(Path.Combine(Settings.SavePath, credentials.Account + ".mcl"), contacts);
                }
                _messenger.Connected = true;
                SignedIn(this, EventArgs.Empty);
            }
            catch (Exception exception)
            {
                if (_client != null)
                    _client.Close();
                ExceptionOccurred(this, new ExceptionEventArgs(exception));
            }
        }

        internal string Send(string command)
        {
            _writer.WriteLine(command);
            return _reader.ReadLine();
        }

        internal void SignOut()
        {
            Send("OUT");
            _client.Close();
            _messenger.Connected = false;
        }

        static TcpClient ConnectThroughProxy(ConnectivitySettings settings)
        {
            // The proxy port is fixed at 1080 in this stub; MSNPSharp's ConnectivitySettings takes
            // it from a ProxyPort setting.
            TcpClient client = new TcpClient(settings.ProxyHost, 1080);
            NetworkStream stream = client.GetStream();
            byte[] port = { (byte)(settings.Port >> 8), (byte)settings.Port };
            if (settings.ProxyType == ProxyType.Socks4)
            {
                IPAddress address = Dns.GetHostAddresses(settings.Host).First(a => a.AddressFamily == AddressFamily.InterNetwork);
                Write(stream, new byte[] { 4, 1 }, port, address.GetAddressBytes(), Encoding.UTF8.GetBytes(settings.ProxyUsername + "\0"));
                if (Read(stream, 8)[1] != 90)
                    throw new IOException("The SOCKS4 proxy refused the connection.");
                return client;
            }

            byte method = string.IsNullOrEmpty(settings.ProxyUsername) ? (byte)0 : (byte)2;
            Write(stream, new byte[] { 5, 1, method });
            if (Read(stream, 2)[1] != method)
                throw new IOException("The SOCKS5 proxy refused the authentication method.");
            if (method == 2)
            {
                Write(stream, new byte[] { 1 }, Counted(settings.ProxyUsername), Counted(settings.ProxyPassword));
                if (Read(stream, 2)[1] != 0)
                    throw new IOException("The SOCKS5 proxy refused the username or password.");
            }
            Write(stream, new byte[] { 5, 1, 0, 3 }, Counted(settings.Host), port);
            byte[] reply = Read(stream, 4);
            if (reply[1] != 0)
                throw new IOException("The SOCKS5 proxy refused the connection.");
            Read(stream, reply[3] == 1 ? 6 : reply[3] == 4 ? 18 : Read(stream, 1)[0] + 2);
            return client;
        }

        static byte[] Counted(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text ?? "");
            return new byte[] { (byte)bytes.Length }.Concat(bytes).ToArray();
        }

        static void Write(Stream stream, params byte[][] parts)
        {
            byte[] request = parts.SelectMany(part => part).ToArray();
            stream.Write(request, 0, request.Length);
        }

        static byte[] Read(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            stream.ReadExactly(buffer, 0, count);
            return buffer;
        }
    }

    public class Messenger
    {
        public Messenger()
        {
            Nameserver = new NSMessageHandler(this);
            ConnectivitySettings = new ConnectivitySettings();
            Credentials = new Credentials();
            ContactList = new ContactList();
            OIMService = new OIMService(Nameserver);
        }

        public NSMessageHandler Nameserver { get; private set; }
        public ConnectivitySettings ConnectivitySettings { get; private set; }
        public Credentials Credentials { get; private set; }
        public ContactList ContactList { get; private set; }
        public OIMService OIMService { get; private set; }
        public bool Connected { get; internal set; }

        public void Connect()
        {
            Thread thread = new Thread(Nameserver.SignIn);
            thread.IsBackground = true;
            thread.Start();
        }

        public void CreateConversation()
        {
            // MessengerFacade sends offline messages: the stand-in has no conversations.
        }
    }
}
