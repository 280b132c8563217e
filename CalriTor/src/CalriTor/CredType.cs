namespace CalriTor
{
    // Kind of credentials a script asks the service for (sent by name as <CTYPE>)
    public enum CredType
    {
        ctWINDOWS,
        ctSSH,
        ctOTHER
    }
}
