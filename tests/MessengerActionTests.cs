using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using MsnService;
using RentaRel.CustomActionApi;
using RentaRel.CustomActionApi.Interop;
using Xunit;

namespace RentaRel.MSNMessenger.Tests
{
    public class MessengerActionTests
    {
        /// <summary>
        /// Collects everything the action logs through _context, which the assertions search for
        /// its messages.
        /// </summary>
        StringWriter _log = new StringWriter();
        /// <summary>
        /// Collects the server's prints: sign-ins, each delivered message decoded from base64, and
        /// sign-outs.
        /// </summary>
        StringWriter _serverOutput = new StringWriter();
        ExecuteContext _context;
        MessengerAction _action = new MessengerAction();
        IPropertyStore _options;

        public MessengerActionTests()
        {
            _context = new ExecuteContext(_log);
            _action.Context = _context;
            _action.Properties["Username"] = "builder@example.com";
            // The token is stored encrypted, as a host would store it; "secret" matches the
            // password in the account line used by ExecuteAgainstServer.
            _action.Properties["Token"] = _context.EncryptString("secret");
            _action.Properties["Recipients"] = "alice@example.com" + Environment.NewLine + "bob@example.com";
            // The message holds a line break, which the MSG command carries inside its base64
            // text, so it survives the one-line-per-command protocol.
            _action.Properties["Message"] = "Build 42" + Environment.NewLine + "passed";
            _action.Properties["FailIfCantContact"] = false;
            _options = _action.GetOptions("Internet", "MSN Messenger Options");
            _options["MSNServer"] = "127.0.0.1";
            _options["ServerTimeout"] = "10";
        }

        bool ExecuteAgainstServer()
        {
            MsnServer server = new MsnServer(new string[] { "builder@example.com secret alice@example.com bob@example.com" }, _serverOutput);
            // Port 0 lets the system pick a free port; Start returns the port it actually got, and
            // that is stored as the integer MSNPort option.
            _options.set_PropertyAsInteger("MSNPort", server.Start(0));
            return _action.Execute();
        }

        TcpListener Listen()
        {
            // The listener is started but never accepts, so a connection to it succeeds and then
            // gets no reply to USR; the caller either leaves it that way or stops it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            _options.set_PropertyAsInteger("MSNPort", ((IPEndPoint)listener.LocalEndpoint).Port);
            return listener;
        }

        [Fact]
        public void ExecuteSendsTheMessageToEveryRecipientAndSignsOut()
        {
            Assert.True(ExecuteAgainstServer());
            string printed = _serverOutput.ToString();
            // The printed text contains the message's line break, which shows the base64 round
            // trip kept it.
            Assert.Contains("to alice@example.com from builder@example.com: Build 42" + Environment.NewLine + "passed", printed);
            Assert.Contains("to bob@example.com", printed);
            Assert.Contains("builder@example.com signed out", printed);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ARecipientNotOnTheContactListIsReportedAndFailsTheActionWhenAsked(bool failIfCantContact)
        {
            _action.Properties["FailIfCantContact"] = failIfCantContact;
            _action.Properties["Recipients"] = "nobody@example.com" + Environment.NewLine + "bob@example.com";
            // With FailIfCantContact true the missing contact makes Execute return false, and
            // otherwise true.
            Assert.Equal(!failIfCantContact, ExecuteAgainstServer());
            Assert.Contains("Could not send instant message to contact: nobody@example.com", _log.ToString());
            // Bob still receives the message in both cases, so one unknown recipient does not stop
            // delivery to the rest.
            Assert.Contains("to bob@example.com", _serverOutput.ToString());
        }

        [Fact]
        public void AWrongPasswordFailsTheSignIn()
        {
            // The server finds the account but not the password, answers 911, and the stub raises
            // AuthenticationError.
            _action.Properties["Token"] = _context.EncryptString("wrong");
            Assert.False(ExecuteAgainstServer());
            Assert.Contains("Failed to sign in to messenger, incorrect account or password.", _log.ToString());
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ASilentServerTimesOutUnlessStopIsSignalled(bool stop)
        {
            Listen();
            _options["ServerTimeout"] = "1";
            _context.IsStopSignalled = stop;
            Assert.False(_action.Execute());
            // The timeout message must appear only when no stop was signalled; with a stop,
            // Execute still returns false but logs something else.
            Assert.Equal(!stop, _log.ToString().Contains("Failed to sign in to messenger, timed out while attemping to connect."));
        }

        [Fact]
        public void AServerErrorFailsTheSignInWithItsCode()
        {
            TcpListener listener = Listen();
            // A hand-written server reads the USR line and answers 500, which the stub parses as
            // an error code and raises through ServerErrorReceived.
            Task.Run(() =>
            {
                TcpClient client = listener.AcceptTcpClient();
                StreamWriter writer = new StreamWriter(client.GetStream());
                new StreamReader(client.GetStream()).ReadLine();
                writer.WriteLine("500");
                writer.Flush();
            });
            Assert.False(_action.Execute());
            Assert.Contains("An error occured while communicating with the MSN server, '500'.", _log.ToString());
        }

        [Fact]
        public void NoServerListeningFailsTheSignIn()
        {
            // Stopping the listener frees the port stored in MSNPort, so the connect fails; the
            // stub catches the exception and raises ExceptionOccurred.
            Listen().Stop();
            Assert.False(_action.Execute());
            Assert.Contains("An exception has been thrown by the MSN library", _log.ToString());
        }

        [Theory]
        [InlineData("proxypass", true)]
        [InlineData("wrong", false)]
        public void SignInGoesThroughTheSocks5Proxy(string proxyPassword, bool delivered)
        {
            // Options are strings, so the flag is written as "True", which bool.Parse accepts.
            _options["UseProxySocks5"] = "True";
            _options["ProxyHost"] = "127.0.0.1";
            _options["ProxyUsername"] = "proxyuser";
            _options["ProxyToken"] = _context.EncryptString(proxyPassword);
            // Runs the external microsocks program as a SOCKS5 proxy on port 1080, the port the
            // stub always dials; it requires proxyuser and proxypass, so the row with "wrong" is
            // refused during authentication.
            Process proxy = Process.Start("microsocks", "-i 127.0.0.1 -p 1080 -u proxyuser -P proxypass");
            try
            {
                // The proxy needs a moment to start; this tries to connect up to 100 times at 50
                // ms apart, about five seconds in all, and then runs the test either way.
                for (int i = 0; i < 100; i++)
                {
                    try
                    {
                        new TcpClient("127.0.0.1", 1080).Close();
                        break;
                    }
                    catch (SocketException)
                    {
                        Thread.Sleep(50);
                    }
                }
                Assert.Equal(delivered, ExecuteAgainstServer());
                Assert.Equal(delivered, _serverOutput.ToString().Contains("to alice@example.com"));
            }
            finally
            {
                // Killing the proxy in finally keeps a failed assertion from leaving port 1080
                // taken for later runs.
                proxy.Kill();
            }
        }

        [Theory]
        [InlineData("MSNServer", "MSN Server: You need to specify a server name")]
        [InlineData("Username", "Username: This property is required")]
        [InlineData("Token", "Password: This property is required")]
        [InlineData(null, null)]
        public void ValidateReportsEachMissingSetting(string name, string error)
        {
            // MSNServer lives in the options store, while Username and Token are action
            // properties; the null row changes nothing and expects the defaults to pass.
            if (name == "MSNServer")
            {
                _options[name] = "";
            }
            else if (name != null)
            {
                _action.Properties[name] = "";
            }
            _action.Validate();
            if (error == null)
            {
                Assert.Empty(_action.ValidationErrors);
            }
            else
            {
                // Assert.Single requires exactly one error, and StartsWith lets it carry more text
                // after the expected start; the Token row shows that error is reported under the
                // label Password.
                Assert.StartsWith(error, Assert.Single(_action.ValidationErrors));
            }
        }
    }
}
