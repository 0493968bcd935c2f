// Texts of the TP2.0 layer (resource class welsaLix.Hardware.Resources.KWPManagerText); no .resx is in the repo, so the texts are written from their use in TP20.cs.
namespace welsaLix.Hardware.Resources
{
    public static class KWPManagerText
    {
        public const string ClassDescription = "TP2.0: ";
        public const string Err_TimeoutIsConnected = "Timeout while waiting for the channel to connect";
        public const string Err_TimeoutIsDisConnected = "Timeout while waiting for the channel to disconnect";
        public const string Err_WrongParameterType = "Wrong timing parameter: ";
        public const string Err_ErrRead = " - error while reading";
        public const string Err_TimeoutProblemSendMessageTp20 = "Timeout while sending the TP2.0 message, disconnect reason: ";
        public const string Err_NoMessageReceived = "No message received";
        public const string Err_RetrievedMessageDoNotCorrespondToTp20 = "The message received is not a TP2.0 message";
        public const string Err_TP20PayloadIsNull = "The TP2.0 payload is null";
    }
}
