namespace RentaRel.MSNMessenger {
    using System;
    using System.Collections.Generic;
    using System.Text;
    using RentaRel.CustomActionApi;
    using RentaRel.CustomActionApi.Interop;

    public partial class MessengerAction : StandardAction {
        public override bool Execute() {
            IPropertyStore options = base.GetOptions("Internet", "MSN Messenger Options");
            int timeout = options.get_PropertyAsInteger("ServerTimeout") * 0x3e8;
            string userId = base.ExpandProperty("Username");
            string token = base.Context.DecryptString(base.GetString("Token"));
            string[] recipients = base.ExpandProperty("Recipients").Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            string message = base.ExpandProperty("Message");
            MessengerFacade facade = new MessengerFacade(base.Context);
            this.SetConnectionOptions(facade, options);
            List<string> failedRecipients = new List<string>();
            if (!facade.Connect(userId, token, timeout)) {
                return false;
            }
            foreach (string recipient in recipients) {
                if (!facade.SendInstantMessage(recipient, message)) {
                    failedRecipients.Add(recipient);
                }
            }
            foreach (string contact in failedRecipients) {
                base.SendMessage("Could not send instant message to contact: " + contact, MessageType.mtInformation);
            }
            if ((failedRecipients.Count > 0) && ((bool) base.GetProperty("FailIfCantContact"))) {
                return false;
            }
            facade.SignOut();
            return true;
        }

        public override void Validate() {
            if (string.IsNullOrEmpty(base.GetOptionString("Internet", "MSN Messenger Options", "MSNServer"))) {
                base.SendValidationError("MSN Server", "You need to specify a server name for the MSN connection. To rectify, go to Tools->Options and click on Internet->MSN Messenger Options");
            }
            base.ValidateNonEmptyProperty("Username");
            if (string.IsNullOrEmpty(base.GetString("Token"))) {
                base.SendValidationError("Password", "This property is required");
            }
            base.ValidateNonEmptyProperty("Recipients");
        }
    }
}
