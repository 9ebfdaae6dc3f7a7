using System.Runtime.InteropServices;
using System.Windows.Forms;
using uDTM.Common;
using uDTM.Core;
using uDTM.Core2;
using uDTMBase.DeviceDtm.DeviceModel;

namespace BRADETO.Ui
{
    /// <summary>
    /// The ActiveX control the frame creates for the DTM's user interface functions (the BO names its ProgId in _DtmInfo.ActivexProgId).
    /// </summary>
    [ComVisible(true)]
    [ProgId("BRADAZO-BRITEBEXD.UI.V10")]
    [Guid("fac254ef-f832-489e-aac8-a98b1a1494de")]
    public class DeviceDtmUi : UserControl
    {
        private IUDtmUIConnector2 _DtmUIConnector;
        private IUDeviceDtmUIModel _UIDeviceModel;
        private DtmUIElementHost _ElementHost;
        private ILogger _Log;
        private string _InvokeId;

        /// <summary>
        /// This method registers the UI with the BO and loads the view of the function.
        /// </summary>
        /// <param name="dtmUIConnector">The BO.</param>
        /// <param name="invokeId">Invoke id of this UI.</param>
        /// <param name="function">"About", "OnlineMenuGroup" or "OfflineMenuGroup".</param>
        /// <returns>True when the view is loading.</returns>
        public bool Init(IUDtmUIConnector2 dtmUIConnector, string invokeId, string function)
        {
            _DtmUIConnector = dtmUIConnector;
            _InvokeId = invokeId;
            // The logger comes from the UI model, so the model must exist before the first log
            // line.
            _UIDeviceModel = new UIDeviceModel(dtmUIConnector);
            _Log = _UIDeviceModel.InitializeLogger();
            _Log.Info("DeviceDtmUi (+) Init");

            ((IUDtmUIConnector)dtmUIConnector).OnActiveXInit(invokeId, _UIDeviceModel.GetDtmBOConnector());
            dtmUIConnector.OnActiveXInit(invokeId, _UIDeviceModel.GetDtmBOConnector2());

            _ElementHost = new DtmUIElementHost { Dock = DockStyle.Fill };
            Controls.Add(_ElementHost);

            IUDeviceDtmUIModel uiDeviceModel = _UIDeviceModel;
            // Loading is asynchronous: Init returns true before the view exists, and the view
            // becomes the host's child when it arrives.
            uiDeviceModel.BeginLoadDeviceUI(invokeId, dtmUIConnector.GetDtmInfo(), function, view => _ElementHost.Child = view,
                asyncResult => uiDeviceModel.EndLoadDeviceUI(asyncResult), null);

            _Log.Info("DeviceDtmUi (-) Init");
            return true;
        }

        /// <summary>
        /// This method unregisters the UI from the BO and disposes the UI model.
        /// </summary>
        public void Release()
        {
            // A null model means the UI is already released, so Release followed by Dispose
            // unregisters only once.
            if (_UIDeviceModel == null)
            {
                return;
            }

            _Log.Info("DeviceDtmUi (+) Release");
            _DtmUIConnector.OnActiveXRelease(_InvokeId);
            _DtmUIConnector.OnActiveXRelease2(_InvokeId);
            _UIDeviceModel.Dispose();
            _UIDeviceModel = null;
            _Log.Info("DeviceDtmUi (-) Release");
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Release();
            }

            base.Dispose(disposing);
        }
    }
}
