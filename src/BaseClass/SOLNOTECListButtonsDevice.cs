namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// A device with a list of buttons; coverType is handed on to the UI list.
    /// </summary>
    public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
    {
        public string coverType { get; set; } = string.Empty;
    }
}
