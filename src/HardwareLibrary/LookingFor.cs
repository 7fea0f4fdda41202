namespace HardwareLibrary
{
    /// <summary>
    /// Where Log.maskTransmission is in a name="value" pair.
    /// </summary>
    internal enum LookingFor
    {
        Equal,
        FirstQuote,
        SecondQuote
    }
}
