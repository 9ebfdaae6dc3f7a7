using System;
using System.Windows.Input;
using System.Windows.Threading;

using uFdiDtm.DeviceUI.Model;

using uDTM.Common;


namespace BRADETO.Ui.ViewModel.Commands
{
    /// <summary>
    /// Defines RevertCommand which is used to control the Revert button on the DTMUi.xaml
    /// </summary>
    internal class RevertCommand : ICommand, IDisposable
    {
        /// <summary>
        /// Enables Revert only while the active edit context has unsaved changes, and reverts that
        /// context asynchronously while the host shows its progress view.
        /// </summary>
        private EditContextManager editContextManager;
        private Dispatcher dispatcher;
        private EditContext _activeEditContext;
        private ILogger _Log;

        /// <summary>
        /// can exeute event notification
        /// </summary>
        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// constructor to intialize editcontext manager,dispatcher and logger
        /// </summary>
        /// <param name="dispatcher"></param>
        /// <param name="editContextManager"></param>
        public RevertCommand(Dispatcher dispatcher, EditContextManager editContextManager, ILogger log)
        {
            this.editContextManager = editContextManager;
            // Until the manager raises this event the command holds no context, so CanExecute
            // returns false even if a context is already active.
            this.editContextManager.ActiveEditContextChanged += ActiveEditContextChanged;

            this.dispatcher = dispatcher;
            this._Log = log;
        }


        /// <summary>
        /// Performs task on the Active Edit context changed
        /// </summary>
        /// <param name="oldContext"></param>
        /// <param name="newContext"></param>
        private void ActiveEditContextChanged(EditContext oldContext, EditContext newContext)
        {
            // Moves the Changed subscription from the old context to the new one, so only the
            // active context re-evaluates the button. Either argument may be null.
            _Log.Info("RevertCommand (+) ActiveEditContextChanged");
            if (oldContext != null)
            {
                oldContext.Changed -= EditContextChanged;
            }

            if (newContext != null)
            {
                newContext.Changed += EditContextChanged;
            }

            _activeEditContext = newContext;
            RaiseCanExecuteChanged();
            _Log.Info("RevertCommand (-) ActiveEditContextChanged");

        }

        /// <summary>
        /// Edit context changed
        /// </summary>
        private void EditContextChanged()
        {
            RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Indiactes canexcecution event is raised
        /// </summary>
        private void RaiseCanExecuteChanged()
        {
            // Checked again inside the dispatched action because the last handler can be removed
            // before the UI thread runs it. Invoke blocks the caller until the handlers have run
            // on the UI thread.
            if (this.CanExecuteChanged != null)
            {
                dispatcher.Invoke(new Action(() => {
                                                       if (CanExecuteChanged != null)
                                                       {
                                                           CanExecuteChanged(this,
                                                                             new EventArgs());
                                                       }
                }));
            }

        }


        /// <summary>
        /// CanExecute method is used  to enable and disable Revert
        /// Button if there are any changes from the user in the
        /// DTM configured table
        /// </summary>
        /// <param name="parameter"></param>
        /// <returns></returns>
        public bool CanExecute(object parameter)
        {
            // False when there is no active context or it has no pending changes.
            return _activeEditContext != null && _activeEditContext.HasChanges;
        }

        /// <summary>
        /// Execute method is used to undo the changes of the active edit context
        /// </summary>
        /// <param name="parameter"></param>
        public void Execute(object parameter)
        {
            _Log.Info("RevertCommand (+) Execute");
            if (_activeEditContext == null)
            {
                _Log.Error("RevertCommand::Execute:not able to load editContext manager.EditContextManager is null");
            }
            else
            {
                // Kept in a local so the completion callback clears the progress view on the
                // context that started the revert, even if the active context changes meanwhile.
                EditContext editContext = _activeEditContext;
                editContext.DeviceUiHostViewModel.IsShowProgressView = true;
                try
                {
                    // The progress view is cleared in two places: in the callback's finally once
                    // the revert ends, and in the catch below if BeginRevert throws before any
                    // callback runs.
                    editContext.BeginRevert(asyncResult =>
                    {
                        try
                        {
                            editContext.EndRevert(asyncResult);
                        }
                        catch (Exception ex)
                        {
                            _Log.Exception("RevertCommand::Execute:not able to load editContext manager.EditContextManager is null {ex.Message}", ex);
                        }
                        finally
                        {
                            editContext.DeviceUiHostViewModel.IsShowProgressView = false;
                        }
                    }, null);
                }
                catch (Exception ex)
                {
                    _Log.Error(string.Format(

                               "RevertCommand::Execute:EditContext's BeginRevert is failed \n {0}", ex.ToString()));
                    editContext.DeviceUiHostViewModel.IsShowProgressView = false;
                }
                _Log.Info("RevertCommand (-) Execute");
            }
        }


        /// <summary>
        /// IDisposable
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Removes both subscriptions so the manager and the context no longer reference this
        /// command. Nulling the fields makes a repeated call do nothing.
        /// </summary>
        private void Dispose(bool isDisposable)
        {
            if (isDisposable)
            {
                if (editContextManager != null)
                {
                    editContextManager.ActiveEditContextChanged -= ActiveEditContextChanged;
                    editContextManager = null;
                }

                if (_activeEditContext != null)
                {
                    _activeEditContext.Changed -= EditContextChanged;
                    _activeEditContext = null;
                }

            }
        }


    }
}
