namespace braviLin.Client.Sdk
{
    public class UnknownSoftware : SdkClass
    {
        public string path { get; set; } 
        public object metadata { get; set; }

        internal UnknownSoftware(){}

        public static UnknownSoftware store(byte[] bytes, object metadata)
        {
            return HttpClients.authHttp.post<UnknownSoftware>("v1/unknown_softwares", 
                new FormFile[] { new FormFile("metadata", metadata) }, 
                new FormField[] { new FormField("file", "file", bytes) }
            );
        }
    }
}
