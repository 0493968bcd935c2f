using System;

namespace braviLin.Client.Sdk
{
    /// <summary>
    /// A protocol module on the server, named by its relative path, in one environment.
    /// </summary>
    public class Protocol : SdkClass
    {
        public string name { get; set; }

        public string environment { get; set; }

        internal Protocol() { }

        public static Protocol get(string relPath)
        {
            return loader().Get(relPath);
        }

        public byte[] download()
        {
            return loader().Download(name);
        }

        private static ResourceLoader<Protocol> loader()
        {
            return new ResourceLoader<Protocol>("/protocols", TooManyAttempts, AccessDenied, NotFound);
        }

        public static event NameEventHandler TooManyAttempts;

        public static event NameEventHandler AccessDenied;

        public static event NameEventHandler NotFound;
    }

    /// <summary>
    /// A checksum module on the server, named by its relative path.
    /// </summary>
    public class Checksum : SdkClass
    {
        public string name { get; set; }

        public string environment { get; set; }

        internal Checksum() { }

        public static Checksum get(string relPath)
        {
            return loader().Get(relPath);
        }

        public byte[] download()
        {
            return loader().Download(name);
        }

        private static ResourceLoader<Checksum> loader()
        {
            return new ResourceLoader<Checksum>("/checksums", TooManyAttempts, AccessDenied, NotFound);
        }

        public static event NameEventHandler TooManyAttempts;

        public static event NameEventHandler AccessDenied;

        public static event NameEventHandler NotFound;
    }

    /// <summary>
    /// A logger definition on the server, named by its relative path.
    /// </summary>
    public class Blogdefinition : SdkClass
    {
        public string name { get; set; }

        public string environment { get; set; }

        internal Blogdefinition() { }

        public static Blogdefinition get(string relPath)
        {
            return loader().Get(relPath);
        }

        public byte[] download()
        {
            return loader().Download(name);
        }

        private static ResourceLoader<Blogdefinition> loader()
        {
            return new ResourceLoader<Blogdefinition>("/blogdefinitions", TooManyAttempts, AccessDenied, NotFound);
        }

        public static event NameEventHandler TooManyAttempts;

        public static event NameEventHandler AccessDenied;

        public static event NameEventHandler NotFound;
    }

    /// <summary>
    /// Help-page access: a one-use token that the help site takes as its first query argument.
    /// </summary>
    public class Help : SdkClass
    {
        public string token { get; set; }

        internal Help() { }

        public static string getToken()
        {
            Help help = HttpClients.authHttp.Post<Help>("/help/token", null);
            return "?token=" + help.token;
        }
    }

    /// <summary>
    /// Server log of one flash/update operation: begin opens it, end closes the one opened last.
    /// </summary>
    public class Transaction : SdkClass
    {
        public int id { get; set; }

        public string status { get; set; }

        internal Transaction() { }

        private static Transaction _current;

        public static Transaction begin(string type, string brand, string ecu, string primary_argument, string secondary_argument, bool only_production_protocols)
        {
            var data = new { type, brand, ecu, primary_argument, secondary_argument, only_production_protocols };

            _current = HttpClients.authHttp.Post<Transaction>("/transactions", data);
            return _current;
        }

        public static Transaction end(string description, int result)
        {
            var data = new { description, result };
            int id = _current != null ? _current.id : 0;

            _current = null;
            return HttpClients.authHttp.Post<Transaction>("/transactions/" + id + "/end", data);
        }
    }
}
