// Does the host's part: fills in the MSN Messenger action's properties and options from Name=value arguments,
// validates it, then runs it, printing its log. Ctrl+C signals stop, as the host's stop button does.
using System;
using RentaRel.CustomActionApi;
using RentaRel.CustomActionApi.Interop;
using RentaRel.MSNMessenger;

namespace SendMessage
{
    class Program
    {
        /// <summary>
        /// Any argument whose name is in this list is written to the MSN Messenger options page
        /// rather than to the action's Properties.
        /// </summary>
        static string[] _optionNames = { "MSNServer", "MSNPort", "ServerTimeout", "UseProxySocks4", "UseProxySocks5", "ProxyHost", "ProxyUsername", "ProxyToken" };

        static int Main(string[] args)
        {
            ExecuteContext context = new ExecuteContext(Console.Out);
            MessengerAction action = new MessengerAction();
            action.Context = context;
            IPropertyStore options = action.GetOptions("Internet", "MSN Messenger Options");
            // FailIfCantContact starts as false, so an unreachable recipient is only logged; an
            // argument FailIfCantContact=true replaces it in the loop below.
            action.Properties["FailIfCantContact"] = false;
            foreach (string arg in args)
            {
                // The name runs up to the first '=', and the value is everything after it, so
                // "Message=a=b" gives the value "a=b"; an argument with no '=' makes IndexOf
                // return -1 and Substring throw.
                string name = arg.Substring(0, arg.IndexOf('='));
                string value = arg.Substring(name.Length + 1);
                if (name == "Token" || name == "ProxyToken")
                {
                    // Both secrets are stored in the context's encrypted form, as the tests also
                    // store them.
                    value = context.EncryptString(value);
                }
                if (Array.IndexOf(_optionNames, name) >= 0)
                {
                    options[name] = value;
                }
                else if (name == "FailIfCantContact")
                {
                    action.Properties[name] = bool.Parse(value);
                }
                else
                {
                    action.Properties[name] = name == "Recipients" ? value.Replace(",", Environment.NewLine) : value;
                }
            }

            action.Validate();
            foreach (string error in action.ValidationErrors)
            {
                Console.WriteLine(error);
            }
            // Every error is printed first, and only then does the program exit with 1, without
            // running the action.
            if (action.ValidationErrors.Count > 0)
            {
                return 1;
            }
            Console.CancelKeyPress += delegate(object sender, ConsoleCancelEventArgs e)
            {
                // Cancelling keeps the process alive, so the action can see IsStopSignalled and
                // finish its own way.
                e.Cancel = true;
                context.IsStopSignalled = true;
            };
            return action.Execute() ? 0 : 1;
        }
    }
}
