namespace SOLNOTEC.BaseClass
{
    public enum SOLNOTECLightMode
    {
        hsv
    }
}
