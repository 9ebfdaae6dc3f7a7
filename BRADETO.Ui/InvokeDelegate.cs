/*
 * Declares a parameterless, void-returning delegate type that is visible only inside this
 * assembly.
 */
using System.Windows;
using System.Windows.Threading;

namespace BRADETO.Ui
{
    #region InvokeDelegate

    internal delegate void InvokeDelegate();

    #endregion
}
