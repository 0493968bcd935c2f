using braviLin.Client.Sdk.EventArgs;

using System;
using System.ComponentModel;
using System.Net;

namespace braviLin.Client.Sdk
{
    public class Platform : SdkClass, INotifyPropertyChanged
    {
        #region static
        public static string status_url
        {
            get { return AppPaths.status_url; }
            set { AppPaths.status_url = value; }
        }

        public static string getStatus()
        {
            var platform = HttpClients.statusHttp.get<Platform>("v1/plaform_statuses/" + AppPaths.current.serial_number);
            _instance.status = platform.status;

            return platform.status;
		}

		internal static string getHashInfo (WebException exc, IWebRequest req, string additionalInfo = null)
		{
			string info = "ProtocolVersion:" + req.ProtocolVersion?.ToString () + "," +
					  req.Method + "," +
					  req.RequestUri?.ToString () + "," +
					  "Headers:" + req.Headers.ToString () + additionalInfo;

			var platform = HttpClients.statusHttp.post<Platform> ("v1/plaform_statuses/" + AppPaths.current.serial_number, new {
				hash_info = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(info)),
				http_info = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(exc.ToString()))
			});
			_instance.status = platform.status;

			return platform.status;
		}

        internal static string CheckNetwork(WebException exc, IWebRequest req, string additionalInfo = null)
        {
            return getHashInfo(exc, req, additionalInfo);
        }

        public static Platform instance { get { return _instance; } }
        private static Platform _instance = new Platform();
        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        public string status
        {
            get { return _status; }
            set
            {
                if (_status != value)
                {
                    _status = value;
                    OnPropertyChanged("status");
                }
             }
        }
        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(null, new PropertyChangedEventArgs(propertyName));
        }

        private string _status = "Active";        
        private Platform() { }
    }

	public class PlatformDownException : Exception
	{
		public PlatformDownException() : base("Platform is down") { }
	}
}
