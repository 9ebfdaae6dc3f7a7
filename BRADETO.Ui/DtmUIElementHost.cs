/*
 * Extends the WinForms ElementHost so that disposing it with disposing true first unhooks the
 * childFrameworkElement_SizeChanged handler, bound to this instance by name, from the hosted WPF
 * child's SizeChanged event, then runs the base cleanup.
 */
using System;
using System.ComponentModel.Design;
using System.Windows.Forms.Integration;
using System.Windows;

namespace BRADETO.Ui
{
   public class DtmUIElementHost : ElementHost
    {
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                var fe = Child as FrameworkElement;
                if (fe != null)
                {
                    var del = (SizeChangedEventHandler)Delegate.CreateDelegate(
                typeof(SizeChangedEventHandler), this, "childFrameworkElement_SizeChanged");
                    fe.SizeChanged -= del;
                }
            }

            base.Dispose(disposing);
        }
    }
}
