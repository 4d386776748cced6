/*
 * Sets up WinForms and the exception guard, starts the controller, then runs a message loop with
 * no main form.
 */
using System;
using System.Windows.Forms;

namespace SOLNOBEX.Overlay.Host;

static class Program
{
    [STAThread]
    static void Main()
    {
        ApplicationConfiguration.Initialize();
        HostExceptionGuard.Install();

        using var app = new AppController();
        app.Start();
        Application.Run();
    }
}
