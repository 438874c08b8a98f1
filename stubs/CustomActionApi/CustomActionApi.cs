// Stand-in for the build tool's custom action API (the host), which can't be had here: the members that
// MessengerAction and MessengerFacade call, and a property store and execute context for the host's part.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using RentaRel.CustomActionApi.Interop;

namespace RentaRel.CustomActionApi.Interop
{
    // Binds the [TypeIdentifier] of IPropertyStore (linked in from src/IPropertyStore.cs) to this plain attribute: this
    // runtime has no COM type equivalence, and the compiler hides a type marked with the real one from other assemblies.
    class TypeIdentifierAttribute : Attribute
    {
    }

    public enum StatusType { mtInfo, mtSuccess, mtError }

    public interface ICustomActionExecuteContext
    {
        bool IsStopSignalled { get; }
        string DecryptString(string value);
        void SendLogMessage(string message, StatusType status);
    }
}

namespace RentaRel.CustomActionApi
{
    public enum MessageType { Information }

    public abstract class StandardAction
    {
        Dictionary<string, IPropertyStore> _options = new Dictionary<string, IPropertyStore>();

        protected StandardAction()
        {
            Properties = new Dictionary<string, object>();
            ValidationErrors = new List<string>();
        }

        public ICustomActionExecuteContext Context { get; set; }
        public IDictionary<string, object> Properties { get; private set; }
        public IList<string> ValidationErrors { get; private set; }

        public abstract bool Execute();

        public abstract void Validate();

        public IPropertyStore GetOptions(string category, string page)
        {
            IPropertyStore options;
            if (!_options.TryGetValue(category + "/" + page, out options))
            {
                options = new PropertyStore();
                _options[category + "/" + page] = options;
            }
            return options;
        }

        public string GetOptionString(string category, string page, string name)
        {
            return GetOptions(category, page)[name];
        }

        public string GetString(string name)
        {
            object value;
            return Properties.TryGetValue(name, out value) ? Convert.ToString(value) : "";
        }

        public string ExpandProperty(string name)
        {
            return Environment.ExpandEnvironmentVariables(GetString(name));
        }

        public object GetProperty(string name)
        {
            return Properties[name];
        }

        public void SendMessage(string text, MessageType type)
        {
            Context.SendLogMessage(text, StatusType.mtInfo);
        }

        public void SendValidationError(string property, string message)
        {
            ValidationErrors.Add(property + ": " + message);
        }

        public void ValidateNonEmptyProperty(string name)
        {
            if (string.IsNullOrEmpty(GetString(name)))
            {
                SendValidationError(name, "This property is required");
            }
        }
    }

    public class PropertyStore : IPropertyStore
    {
        Dictionary<string, string> _values = new Dictionary<string, string>();

        public string this[string name]
        {
            get
            {
                string value;
                return _values.TryGetValue(name, out value) ? value : "";
            }
            set
            {
                _values[name] = value;
            }
        }

        public int get_PropertyAsInteger(string name)
        {
            return this[name] == "" ? 0 : int.Parse(this[name]);
        }

        public void set_PropertyAsInteger(string name, int value)
        {
            this[name] = value.ToString();
        }

        public bool get_PropertyAsBoolean(string name)
        {
            return this[name] != "" && bool.Parse(this[name]);
        }

        public void set_PropertyAsBoolean(string name, bool value)
        {
            this[name] = value.ToString();
        }
    }

    public class ExecuteContext : ICustomActionExecuteContext
    {
        TextWriter _log;

        public ExecuteContext(TextWriter log)
        {
            _log = TextWriter.Synchronized(log);
        }

        public bool IsStopSignalled { get; set; }

        public string EncryptString(string value)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
        }

        public string DecryptString(string value)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(value));
        }

        public void SendLogMessage(string message, StatusType status)
        {
            _log.WriteLine(status + ": " + message);
        }
    }
}
