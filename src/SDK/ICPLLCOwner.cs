    namespace SOLNOTEC.SDK
    {
        /// <summary>
        /// The owner a caller hands in: in the full program, the driver that hosts the UI.
        /// </summary>
        public interface ICPLLCOwner
        {
        }
    }
