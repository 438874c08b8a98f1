/*
 * Wraps the messaging library so the action can sign in, send messages and sign out through
 * blocking calls. The library reports sign-in results through events; the handlers set
 * _connectStatus and _serviceErrorRaised, and Connect polls those fields until the status leaves
 * Connecting. Callers must call Connect and get true before SendInstantMessage or SignOut do
 * useful work. The constructor points the library's save path at a temp folder and clears cached
 * *.mcl files there before any connection is made.
 */
using System;
using System.Linq;

using RentaRel.CustomActionApi.Interop;

using MSNPSharp;
using System.IO;

namespace RentaRel.MSNMessenger
{
    internal class MessengerFacade
    {
        ICustomActionExecuteContext _context;
        Messenger _messenger;

        /// <summary>
        /// None is only the default; Connect sets Connecting before waiting, and the loop ends when
        /// a handler or the loop itself moves the status elsewhere.
        /// </summary>
        enum ConnectStatus {None, Connecting, Success, Error, TimedOut, Stopped, ServerError };

        ConnectStatus _connectStatus;
        string _savePath;
        /// <summary>
        /// Set by the exception and server error handlers; Connect turns it into ServerError so a
        /// failed sign-in stops waiting at once.
        /// </summary>
        bool _serviceErrorRaised;

        public MessengerFacade(ICustomActionExecuteContext context)
        {
            _context = context;

            _messenger = new Messenger();
            _messenger.Nameserver.BotMode = false;
            _messenger.Nameserver.AutoSynchronize = true;
            // The folder is created if missing so Settings.SavePath and the cleanup below have a
            // directory to use.
            _savePath = Path.Combine(Path.GetTempPath(),"MsnPSharp");
            if (!Directory.Exists(_savePath))
            {
                Directory.CreateDirectory(_savePath);
            }
            Settings.SavePath = _savePath;
            
            CleanUpMclFiles();

            _messenger.Nameserver.SignedIn +=new EventHandler<EventArgs>(Nameserver_SignedIn);
            _messenger.Nameserver.AuthenticationError +=new EventHandler<ExceptionEventArgs>(Nameserver_AuthenticationError);
            _messenger.Nameserver.ServerErrorReceived +=new EventHandler<MSNErrorEventArgs>(Nameserver_ServerErrorReceived);
            _messenger.Nameserver.ExceptionOccurred +=new EventHandler<ExceptionEventArgs>(Nameserver_ExceptionOccurred);
        }

        public string MSNServer
        {
            get
            {
                return _messenger.ConnectivitySettings.Host;
            }
            set
            {
                _messenger.ConnectivitySettings.Host = value;
            }
        }

        public int MSNPort
        {
            get
            {
                return _messenger.ConnectivitySettings.Port;
            }
            set
            {
                _messenger.ConnectivitySettings.Port = value;
            }
        }

        public void SetProxy(string host, bool socks4, string username, string password)
        {
            _messenger.ConnectivitySettings.ProxyHost = host;
            _messenger.ConnectivitySettings.ProxyUsername = username;
            _messenger.ConnectivitySettings.ProxyPassword = password;
            _messenger.ConnectivitySettings.ProxyType = socks4 ? ProxyType.Socks4 : ProxyType.Socks5;
        }



        void Nameserver_ExceptionOccurred(object sender, ExceptionEventArgs e)
        {
            _serviceErrorRaised = true;
            _context.SendLogMessage("An exception has been thrown by the MSN library, please report this to support@vendor.example. " + Environment.NewLine + e.Exception.ToString(), StatusType.mtError);
        }

        void Nameserver_ServerErrorReceived(object sender, MSNErrorEventArgs e)
        {
            _serviceErrorRaised = true;
            _context.SendLogMessage(string.Format("An error occured while communicating with the MSN server, '{0}'.", e.MSNError), StatusType.mtError);
        }

        /// <summary>
        /// Only changes the status; Connect logs the wrong-credentials message when it sees Error.
        /// </summary>
        void Nameserver_AuthenticationError(object sender, ExceptionEventArgs e)
        {
            _connectStatus = ConnectStatus.Error;
        }

        /// <summary>
        /// Marks sign-in done so Connect stops polling; the owner's endpoint name and online mode
        /// are set here, after sign-in.
        /// </summary>
        void Nameserver_SignedIn(object sender, EventArgs e)
        {
            _connectStatus = ConnectStatus.Success;
            _messenger.ContactList.Owner.EpName = "FinalBuilder";

            _messenger.ContactList.Owner.MPOPMode = MPOP.KeepOnline;
        }

        public bool Connect(string account, string password, int timeout)
        {
            _messenger.Credentials.Account = account;
            _messenger.Credentials.Password = password;

            _context.SendLogMessage("Attempting to sign in to messenger service using account: '" + account + "'", StatusType.mtInfo);
            
            _connectStatus = ConnectStatus.Connecting;
            // Connect returns before sign-in completes; the result arrives through the event
            // handlers.
            _messenger.Connect();

            int totalTime = 0;
            // Checks run every 100 ms in order, so a later one wins in the same pass: a server
            // error overrides a stop signal, which overrides a timeout. With timeout 250 the loop
            // gives up on the third pass, when totalTime reaches 300.
            while(_connectStatus == ConnectStatus.Connecting)
            {
                System.Threading.Thread.Sleep(100);
                totalTime += 100;
                if (timeout != 0 && totalTime >= timeout)
                {
                    _connectStatus = ConnectStatus.TimedOut;
                }
                if (_context.IsStopSignalled) 
                {
                    _connectStatus = ConnectStatus.Stopped;
                }
                if (_serviceErrorRaised)
                {
                    _connectStatus = ConnectStatus.ServerError;
                }
            }
            

            switch(_connectStatus)
            {
                case ConnectStatus.Success :
                    _context.SendLogMessage("Successfully signed in to messenger.", StatusType.mtSuccess);
                    return true;
                case ConnectStatus.Error :
                    _context.SendLogMessage("Failed to sign in to messenger, incorrect account or password.", StatusType.mtError);
                    return false;
                case ConnectStatus.TimedOut :
                    _context.SendLogMessage("Failed to sign in to messenger, timed out while attemping to connect.", StatusType.mtError);
                    return false;
                // Stopped and ServerError end up here with no extra message; a server error has
                // already been logged by its handler.
                default :
                    return false;
            }                        
        }

        public bool SendInstantMessage(string contact, string message)
        {
            _messenger.CreateConversation();

            // Only contacts already in the signed-in account's contact list can be reached;
            // unknown addresses fail and are logged.
            Contact cont = _messenger.ContactList.GetContact(contact);
            if (cont == null)
            {
                _context.SendLogMessage(string.Format("Unable to send instant message to contact '{0}' as the contact could not be found.", contact), StatusType.mtError);
                return false;
            }

            _context.SendLogMessage(string.Format("Sending conversation invite to contact '{0}'.", contact), StatusType.mtInfo);
            TextMessage textMessage = new TextMessage(message);
            // Sent as an offline message through the OIM service, so the contact does not have to
            // be online.
            _messenger.OIMService.SendOIMMessage(cont, textMessage);
            _context.SendLogMessage("Successfully sent instant message to contact.", StatusType.mtSuccess);
            return true;
        }


        public void SignOut()
        {
            
            // Does nothing when the connection never came up.
            if (_messenger != null && _messenger.Connected)
            {
                // With a known machine GUID only this endpoint is signed out, leaving other
                // sessions of the account online; without one it signs out everywhere.
                if (_messenger.ContactList.Owner.MachineGuid != Guid.Empty)
                {
                    _messenger.ContactList.Owner.SignoutFrom(_messenger.ContactList.Owner.MachineGuid);
                    _context.SendLogMessage("Signing out messenger from FinalBuilder.", StatusType.mtInfo);

                }
                else
                {
                    _messenger.ContactList.Owner.SignoutFromEverywhere();
                    _context.SendLogMessage("Signing out from messenger.", StatusType.mtInfo);
                }
            }            
        }

        /// <summary>
        /// Deletes every *.mcl file in the save folder so each run starts without files left by an
        /// earlier session.
        /// </summary>
        void CleanUpMclFiles()
        {
            if (Directory.Exists(_savePath))
            {
                DirectoryInfo dirInfo = new DirectoryInfo(_savePath);
                foreach (FileInfo info in dirInfo.GetFiles("*.mcl"))
                {
                    if (info.Exists)
                        info.Delete();
                }
            }
        }
    }
}
