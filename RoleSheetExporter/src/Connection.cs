/*
 * Holds a connection's name, server, domain name and SSL flag, and serializes them through
 * ISerializable by writing and reading each value under a fixed key.
 */
using System;
using Microsoft.Xrm.Sdk;
using System.Runtime.Serialization;


namespace RoleSheetExporter
{
    [Serializable]
    public class Connection : ISerializable
    {
        private string _name;
        private string _server;
        private string _domainname;
        private bool _ssl;

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public string Server
        {
            get { return _server; }
            set { _server = value; }
        }

        public string DomainName
        {
            get { return _domainname; }
            set { _domainname = value; }
        }

        public bool sslsecured
        {
            get { return _ssl; }
            set { _ssl = value; }
        }

        public Connection()
        {
        }

        /// <summary>
        /// Deserialization constructor: it reads the four values back under the same keys that
        /// GetObjectData writes. Renaming a key on only one side stops saved data from being
        /// restored.
        /// </summary>
        public Connection(SerializationInfo info, StreamingContext ctxt)
        {
            Name = (string)info.GetValue("Name", typeof(string));
            Server = (string)info.GetValue("Server", typeof(string));
            DomainName = (string)info.GetValue("DomainName", typeof(string));
            sslsecured = (bool)info.GetValue("sslsecured", typeof(bool));
        }

        /// <summary>
        /// This is an explicit interface implementation, so it can only be reached through
        /// ISerializable. Each property is written under its own name, including the lowercase
        /// sslsecured key.
        /// </summary>
        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("Name", Name);
            info.AddValue("Server", Server);
            info.AddValue("DomainName", DomainName);
            info.AddValue("sslsecured", sslsecured);
        }

    }

}
