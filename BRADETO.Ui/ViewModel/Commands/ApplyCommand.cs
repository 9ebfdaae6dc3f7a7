/*
 * Drives an Apply button through ICommand by following whichever edit context the
 * EditContextManager reports as active. The constructor subscribes to the manager's active-context
 * change. Each switch moves the Changed subscription from the old context to the new one, caches
 * the new context, and raises CanExecuteChanged on the dispatcher thread so bound controls query
 * CanExecute again. CanExecute is true only while the cached context has changes. Execute starts
 * an asynchronous commit on that context and shows the host's progress view until the completion
 * callback, or a failure to start the commit, hides it again. Dispose detaches both subscriptions.
 */
using System;
using System.Windows.Input;
using System.Windows.Threading;
using uDTM.Common;
using uFdiDtm.DeviceUI.Model;


namespace BRADETO.Ui.ViewModel.Commands
{
    /// <summary>
    /// Defines ApplyCommand which is used to control the Apply button on the DTMUi.xaml
    /// </summary>
    internal class ApplyCommand : ICommand, IDisposable
    {
        private EditContextManager editContextManager;
        private Dispatcher dispatcher;
        private EditContext _activeEditContext;
        private ILogger _Log;

        /// <summary>
        /// can exeute event notification
        /// </summary>
        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// constructor to initialize dispatcher,editContextmanager
        /// </summary>
        /// <param name="dispatcher"></param>
        /// <param name="editContextManager"></param>
        public ApplyCommand(Dispatcher dispatcher, EditContextManager editContextManager, ILogger log)
        {
            this.editContextManager = editContextManager;
            // Until the manager first reports an active context, the cached context stays null and
            // CanExecute returns false. A null manager makes this line throw.
            this.editContextManager.ActiveEditContextChanged += ActiveEditContextChanged;

            this.dispatcher = dispatcher;
            this._Log = log;
        }

        /// <summary>
        /// ActiveEditContextChanged called on context changed
        /// </summary>
        /// <param name="oldContext"></param>
        /// <param name="newContext"></param>
        private void ActiveEditContextChanged(EditContext oldContext, EditContext newContext)
        {
            _Log.Info("ApplyCommand (+) ActiveEditContextChanged");
            // Detaching from the old context stops a context that is no longer active from
            // re-raising this command's CanExecuteChanged.
            if (oldContext != null)
            {
                oldContext.Changed -= EditContextChanged;
            }

            if (newContext != null)
            {
                newContext.Changed += EditContextChanged;
            }

            _activeEditContext = newContext;
            // The new context may already have changes, or may be null, so bound controls have to
            // query CanExecute now instead of waiting for its next Changed event.
            RaiseCanExecuteChanged();
            _Log.Info("ApplyCommand (+) CanExecute");
        }

        /// <summary>
        /// apply can execute when the active edit context has changes
        /// </summary>
        /// <param name="parameter"></param>
        /// <returns></returns>
        public bool CanExecute(object parameter)
        {
            // A null active context and a context whose HasChanges is false both give false, which
            // disables Apply.
            return _activeEditContext != null && _activeEditContext.HasChanges;
        }

        /// <summary>
        /// EditContext changed
        /// </summary>
        private void EditContextChanged()
        {
            RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Raise can executing event to enable apply button
        /// </summary>
        private void RaiseCanExecuteChanged()
        {
            // The outer check skips the dispatcher round trip when nobody listens. The handler is
            // checked again inside because subscribers can detach before the delegate runs on the
            // dispatcher thread.
            if (this.CanExecuteChanged != null)
            {
                // Invoke is synchronous, so the calling thread blocks until the event has been
                // raised on the dispatcher thread, where bound WPF controls can update themselves.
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
        /// Executes the apply command which is used to save/update the changed values 
        /// </summary>
        /// <param name="parameter"></param>
        public void Execute(object parameter)
        {
            _Log.Info("ApplyCommand (+) Execute");
            if (_activeEditContext == null)
            {
                _Log.Error("ApplyCommand::Execute:not able to load editContext manager.EditContextManager is null");
            }
            else
            {
                // Copying to a local ties the callback to the context being committed, even if the
                // active context switches before the commit completes.
                EditContext editContext = _activeEditContext;
                // The progress view is turned on before the commit starts and is turned off on
                // both paths: in the callback's finally block, or in the outer catch if
                // BeginCommit itself throws.
                editContext.DeviceUiHostViewModel.IsShowProgressView = true;
                try
                {
                    editContext.BeginCommit(asyncResult =>
                    {
                        try
                        {
                            // Any exception from EndCommit is logged and swallowed here, so the
                            // callback always reaches the finally block.
                            editContext.EndCommit(asyncResult);
                        }
                        catch (Exception ex)
                        {
                            _Log.Exception("ApplyCommand::Execute:not able to load editContext manager.EditContextManager is null {ex.Message}", ex);
                        }
                        finally
                        {
                            editContext.DeviceUiHostViewModel.IsShowProgressView = false;
                        }
                    }, null);
                }
                catch (Exception ex)
                {
                    // Handles a failure to start the commit. The callback cannot be relied on to
                    // hide the progress view in that case, so it is hidden here.
                    _Log.Error(string.Format(
                        "ApplyCommand::Execute:EditContext's BeginCommit is failed \n {0}", ex.ToString()));
                    editContext.DeviceUiHostViewModel.IsShowProgressView = false;
                }
                _Log.Info("ApplyCommand (-)  Execute");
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
        /// Both event links are removed and their references are cleared, so a second call finds
        /// only nulls and does nothing.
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

                // Unhooking the cached context as well stops it from calling back into a disposed
                // command.
                if (_activeEditContext != null)
                {
                    _activeEditContext.Changed -= EditContextChanged;
                    _activeEditContext = null;
                }
            }
        }
    }
}
