// Stand-in for the toolkit's edit context model (uFdiDtm.DeviceUI.Model): the edit context a UI host applies or reverts, and the manager that tells which one is active.
using System;
using uFDI.Infrastructure.DeviceAccess;
using uFdiDtm.DeviceUI.ViewModel;

namespace uFdiDtm.DeviceUI.Model
{
    /// <summary>Pending changes of one edit context; Commit applies them, Revert drops them.</summary>
    public class EditContext
    {
        private readonly IUiDmsHandler _UiDmsHandler;
        private readonly string _InstanceId;
        private bool _HasChanges;

        public EditContext(DeviceUiHostViewModelBase deviceUiHostViewModel, IUiDmsHandler uiDmsHandler, string instanceId, EditContextReference reference)
        {
            DeviceUiHostViewModel = deviceUiHostViewModel;
            _UiDmsHandler = uiDmsHandler;
            _InstanceId = instanceId;
            Reference = reference;
        }

        public event Action Changed;

        public DeviceUiHostViewModelBase DeviceUiHostViewModel { get; private set; }
        public EditContextReference Reference { get; private set; }

        public bool HasChanges
        {
            get { return _HasChanges; }
            set
            {
                _HasChanges = value;
                Action changed = Changed;
                if (changed != null)
                {
                    changed();
                }
            }
        }

        public IAsyncResult BeginCommit(AsyncCallback callback, object asyncState)
        {
            return _UiDmsHandler.BeginCommitEditContext(_InstanceId, Reference, true, callback, asyncState);
        }

        public CommitResult EndCommit(IAsyncResult asyncResult)
        {
            CommitResult result = _UiDmsHandler.EndCommitEditContext(asyncResult);
            HasChanges = result == null || result.ResultCode != CommitResultCode.Success;
            return result;
        }

        public IAsyncResult BeginRevert(AsyncCallback callback, object asyncState)
        {
            return _UiDmsHandler.BeginCommitEditContext(_InstanceId, Reference, false, callback, asyncState);
        }

        public void EndRevert(IAsyncResult asyncResult)
        {
            _UiDmsHandler.EndCommitEditContext(asyncResult);
            HasChanges = false;
        }
    }

    /// <summary>Knows the active edit context and tells (old, new) when it changes.</summary>
    public class EditContextManager
    {
        private EditContext _ActiveEditContext;

        public event Action<EditContext, EditContext> ActiveEditContextChanged;

        public EditContext ActiveEditContext
        {
            get { return _ActiveEditContext; }
            set
            {
                EditContext oldContext = _ActiveEditContext;
                _ActiveEditContext = value;
                Action<EditContext, EditContext> changed = ActiveEditContextChanged;
                if (changed != null)
                {
                    changed(oldContext, value);
                }
            }
        }
    }
}
