namespace BrateVan
{
    // Class for results when scanning the com ports
    class ScanResult
    {
        /// <summary>
        /// BaudRate 0 means nothing answered; FWRev -1 means no revision reply.
        /// </summary>
        public int BaudRate, FWRev, ModuleID;
        public bool FlowControl;
        public bool success;
    }
}
