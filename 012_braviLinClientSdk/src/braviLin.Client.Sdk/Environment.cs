using Newtonsoft.Json;
using System;

namespace braviLin.Client.Sdk {
    public class Environment : SdkClass {
        /// <summary>
        /// Environment name
        /// </summary>
        public string name { get; set; }

        /// <summary>
        /// Default environment
        /// </summary>
        public bool @default { get; set; }

#pragma warning disable 1591

        /// <summary>
        /// Internal, so code outside this assembly cannot construct one.
        /// </summary>
        internal Environment() { }

        public static Environment[] all() {
            return HttpClients.authHttp.Get<Environment[]>("/environments");
        }

        /// <summary>
        /// The name is appended to the path as given, so get("default") requests the same URL as
        /// defaultEnvironment().
        /// </summary>
        public static Environment get(string name) {
            return HttpClients.authHttp.Get<Environment>("/environments/" + name);
        }

        public static Environment defaultEnvironment() {
            return HttpClients.authHttp.Get<Environment>("/environments/default");
        }

        /// <summary>
        /// Each read sends a new GET request and nothing is cached, so keep the result if it is
        /// needed more than once.
        /// </summary>
        public Blogdefinition[] blogdefinitions {
            get {
                return HttpClients.authHttp.Get<Blogdefinition[]>("/environments/" + name + "/blogdefinitions");
            }
        }

        public Checksum[] checksums {
            get {
                return HttpClients.authHttp.Get<Checksum[]>("/environments/" + name + "/checksums");
            }
        }

        public Protocol[] protocols {
            get {
                return HttpClients.authHttp.Get<Protocol[]>("/environments/" + name + "/protocols");
            }
        }

#pragma warning restore 1591
    }
}
