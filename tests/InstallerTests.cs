/*
 * Runs the Installer assembly's private static Main through reflection and works its window as a
 * user would. Start redirects the data folder and runs Main on an STA thread; OpenForm and WaitFor
 * poll Application.OpenForms until a window appears; every read or change of a control goes
 * through Invoke or BeginInvoke so that it runs on the form's thread. One test unticks the
 * checkbox and expects the board's executable unpacked and the thread ended. The other leaves the
 * checkbox alone, expects a message captioned Installation, and waits for the button to be enabled
 * again.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class InstallerTests
{
    // Installer.Main runs on its own STA thread, as the program starts it, with the user's
    // LocalApplicationData (XDG_DATA_HOME under Mono) in a new temporary folder.
    static Thread Start(string appData)
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", appData);
        MethodInfo main = Assembly.Load("Installer").GetType("Installer").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
        var thread = new Thread(() => main.Invoke(null, null));
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return thread;
    }

    /// <summary>
    /// Tries up to 300 times, 100 ms apart, for about 30 seconds in all, then throws
    /// TimeoutException if find never returned a non-null value.
    /// </summary>
    static T WaitFor<T>(Func<T> find) where T : class
    {
        for (int i = 0; i < 300; i++)
        {
            T found = find();
            if (found != null) return found;
            Thread.Sleep(100);
        }
        throw new TimeoutException();
    }

    /// <summary>
    /// Passing the clicked form skips it, so the result is the next window, such as the message box
    /// that click opened.
    /// </summary>
    static Form OpenForm(Form except = null)
    {
        return WaitFor(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != except));
    }

    static T Find<T>(Form form, string text = null) where T : Control
    {
        return form.Controls.OfType<T>().First(c => text == null || c.Text == text);
    }

    // Closes the message box that the click shows and returns its caption.
    static string CloseMessage(Form form)
    {
        Form message = OpenForm(form);
        string caption = (string)message.Invoke((Func<string>)(() => message.Text));
        message.Invoke((Action)message.Close);
        return caption;
    }

    static string NewFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(folder);
        return folder;
    }

    [Fact]
    public void InstallUnpacksTheBoardAndCloses()
    {
        string appData = NewFolder();
        Thread thread = Start(appData);
        Form form = OpenForm();
        form.Invoke((Action)(() => Find<CheckBox>(form).Checked = false));
        // BeginInvoke, not Invoke: the click shows a modal message box, so a blocking Invoke would
        // wait for the box to close and the test could never close it.
        form.BeginInvoke((Action)Find<Button>(form, "Installer").PerformClick);
        Assert.Equal("Valledex Maths Tableau", CloseMessage(form));
        Assert.True(thread.Join(30000));
        Assert.True(File.Exists(Path.Combine(appData, "ObtaNex", "Tableau", "Application", "ValledexTableau.exe")));
    }

    [Fact]
    public void FailedShortcutShowsTheErrorAndAllowsARetry()
    {
        Thread thread = Start(NewFolder());
        Form form = OpenForm();
        Button install = Find<Button>(form, "Installer");
        form.BeginInvoke((Action)install.PerformClick);
        Assert.Equal("Installation", CloseMessage(form));
        // Enabled is read on the UI thread; WaitFor takes a reference type, so the form is
        // returned once Enabled is true and null until then.
        WaitFor(() => (bool)form.Invoke((Func<bool>)(() => install.Enabled)) ? form : null);
        form.Invoke((Action)form.Close);
        Assert.True(thread.Join(30000));
    }
}
