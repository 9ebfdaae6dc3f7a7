/*
 * Creates the FdiServiceClient through which the DTM reaches the FDI server and keeps a reference
 * to it. Each Initialize call builds a new client and replaces the stored one, while Uninitialize,
 * and Dispose through it, log and drop that reference.
 */
using uDTM.Common;
using uDTM.Common.DtmCommunication;
using uFDI.Client.Hosting.Proxy;
using uFdiDtm.DeviceBO.Interfaces;

namespace BRADETO.Bo.DTMBO.Services
{
    /// <summary>
    /// This DTM's connection to the FDI server.
    /// </summary>
    public class uFdiDtmService
    {
        private ILogger _Log;
        private IFdiService _FdiService;

        public uFdiDtmService(ILogger log)
        {
            _Log = log;
        }

        public IFdiService Initialize(IOnlineCommunication onlineCommunication)
        {
            _Log.Info("uFdiDtmService::Initialize: connecting to the FDI server");
            _FdiService = new FdiServiceClient();
            return _FdiService;
        }

        public void Uninitialize()
        {
            _Log.Info("uFdiDtmService::Uninitialize: disconnecting from the FDI server");
            // Only the reference is cleared; nothing is called on the client itself.
            _FdiService = null;
        }

        public void Dispose()
        {
            Uninitialize();
        }
    }
}
