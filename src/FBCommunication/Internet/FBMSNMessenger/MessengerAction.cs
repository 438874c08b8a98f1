/*
 * Sends one message to a list of contacts over an instant messaging service, using settings from
 * the action's properties and the shared "MSN Messenger Options" page. Execute builds a
 * MessengerFacade, applies server, port and proxy settings to it, signs in, sends to each
 * recipient, reports the ones that failed, and signs out. Validate checks that the server option
 * and the required properties are filled in before the action runs.
 */
using System;
using System.Collections.Generic;

using RentaRel.CustomActionApi;
using RentaRel.CustomActionApi.Interop;

namespace RentaRel.MSNMessenger
{
	public class MessengerAction : StandardAction
    {

        public override bool Execute()
        {
            // The option holds seconds and Connect expects milliseconds, so 30 becomes 30000; 0
            // stays 0, which Connect treats as no time limit.
            int serverTimeout = GetOptions("Internet", "MSN Messenger Options").get_PropertyAsInteger("ServerTimeout") * 1000;
            string account = ExpandProperty("Username");
            string password = Context.DecryptString(GetString("Token"));

            // One recipient per line; blank lines are dropped, so a trailing newline adds no empty
            // contact.
            string[] recipients = ExpandProperty("Recipients").Split(new string[]{Environment.NewLine}, StringSplitOptions.RemoveEmptyEntries);
            string message = ExpandProperty("Message");


            MessengerFacade messenger = new MessengerFacade(this.Context);
            SetConnectionOptions(messenger, GetOptions("Internet", "MSN Messenger Options"));

            List<string> missing = new List<string>();

            // Sign-in failure has already been logged by the facade, so nothing more is reported
            // here.
            if (!messenger.Connect(account, password, serverTimeout))
            {
                return false;
            }


            // Every recipient is tried even after one fails, so the report below lists each failed
            // contact.
            foreach (string contact in recipients)
            {
                if (!messenger.SendInstantMessage(contact, message))
                {
                    missing.Add(contact);
                }
            }


            foreach (string s in missing)
            {
                base.SendMessage("Could not send instant message to contact: " + s, MessageType.Information);
            }

            // Unreachable contacts fail the action only when this property is set; otherwise they
            // are only reported.
            if (missing.Count > 0 && (bool)this.GetProperty("FailIfCantContact"))
            {
                return false;
            }

            
            messenger.SignOut();
            return true;
        }

        /// <summary>
        /// An empty server or a zero port keeps the library's default host or port rather than
        /// overwriting it.
        /// </summary>
        private void SetConnectionOptions(MessengerFacade messenger, IPropertyStore msnOptions)
        {
            string server = msnOptions["MSNServer"];
            if (!string.IsNullOrEmpty(server))
            {
                messenger.MSNServer = server;
            }

            int port = msnOptions.get_PropertyAsInteger("MSNPort");
            if (port != 0)
            {
                messenger.MSNPort = port;
            }

            // If both SOCKS flags are set, socks4 is true and SOCKS4 wins.
            if (msnOptions.get_PropertyAsBoolean("UseProxySocks4") || msnOptions.get_PropertyAsBoolean("UseProxySocks5"))
            {
                bool socks4 = msnOptions.get_PropertyAsBoolean("UseProxySocks4");
                string host = msnOptions["ProxyHost"];
                string proxyUsername = msnOptions["ProxyUsername"];
                string proxyPassword = Context.DecryptString(msnOptions["ProxyToken"]);

                messenger.SetProxy(host, socks4, proxyUsername, proxyPassword);
            }

        }

        public override void Validate()
        {
            // The server comes from the global options, so the error points to where it is set.
            if (string.IsNullOrEmpty(GetOptionString("Internet", "MSN Messenger Options", "MSNServer")))
            {
                base.SendValidationError("MSN Server", "You need to specify a server name for the MSN connection. To rectify, go to Tools->Options and click on Internet->MSN Messenger Options");
            }
            base.ValidateNonEmptyProperty("Username");
            if (string.IsNullOrEmpty(GetString("Token")))
            {
                base.SendValidationError("Password", "This property is required");
            }
            base.ValidateNonEmptyProperty("Recipients");
        }
    }
}
