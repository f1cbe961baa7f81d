using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

/// <summary>Continuations go back to the form's own thread.</summary>
sealed class FormContext : SynchronizationContext {
    readonly Control control;
    internal FormContext(Control owner) { control = owner; }
    public override void Post(SendOrPostCallback d, object state) { control.BeginInvoke(d, state); }
}

static class UiThread {
    /// <summary>
    /// Runs body on an STA thread with a message loop, as the launcher's windows run. Mono posts
    /// WinForms continuations to the thread that first made a control (the test thread, blocked
    /// here, or a thread that has ended), so this thread gets a context of its own that controls made
    /// meanwhile do not replace.
    /// </summary>
    internal static void Run(Func<Task> body) {
        Exception failure = null;
        var thread = new Thread(() => {
            var host = new Form { ShowInTaskbar = false, Opacity = 0 };
            host.Shown += async delegate { SynchronizationContext.SetSynchronizationContext(new FormContext(host)); try { await body(); } catch (Exception e) { failure = e; } finally { host.Close(); } };
            Application.Run(host);
        });
        WindowsFormsSynchronizationContext.AutoInstall = false;
        try { thread.SetApartmentState(ApartmentState.STA); thread.Start(); Assert.True(thread.Join(120000)); }
        finally { WindowsFormsSynchronizationContext.AutoInstall = true; }
        if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
    }
}
