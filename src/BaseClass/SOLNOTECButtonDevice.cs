namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECButtonDevice : SOLNOTECBaseDevice
    {
        public virtual void setPress()
        {
            onConsole?.Invoke("setPress");
        }
    }
}
