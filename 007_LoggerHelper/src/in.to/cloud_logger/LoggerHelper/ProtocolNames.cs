/// <summary>
/// Holds string names for protocol modes and for generic definition files. There is one 7DF and one
/// 18DB33F1 file for each of the SAE and J1939 families.
/// </summary>
internal class ProtocolNames
{
    internal const string Obd2EngineName = "Obd2Engine";
    internal const string J1939EngineName = "J1939Engine";
    internal const string Mode21Name = "Mode21";
    internal const string Mode22Name = "Mode22";
    internal const string HondaMed1793Name = "HondaMED1793";
    internal const string SaeGeneric7DFDefinition = "welsaLixSaeGeneric7DF.l2a";
    internal const string SaeGeneric18DB33F1Definition = "welsaLixSaeGeneric18DB33F1.l2a";
    internal const string J1939Generic7DFDefinition = "welsaLixJ1939Generic7DF.l2a";
    internal const string J1939Generic18DB33F1Definition = "welsaLixJ1939Generic18DB33F1.l2a";

    public ProtocolNames()
    {
    }
}
