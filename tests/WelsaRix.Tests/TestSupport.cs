using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.ExceptionServices;
using WelsaRix.Models;
using WelsaRix.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelsaRix.Tests;

/// <summary>
/// Reaches the main window's private controls and handlers as a user's clicks would, and gives
/// each test its own settings folder and output folder.
/// </summary>
internal static class TestSupport
{
    public static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.GetValue(owner)!;

    public static void Invoke(object owner, string method, params object?[] args) =>
        owner.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(owner, args);

    /// <summary>
    /// Pumps the UI message loop until the condition holds or the time runs out.
    /// </summary>
    public static bool WaitFor(Func<bool> condition, int timeoutMs = 10000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (DateTime.UtcNow < deadline)
        {
            Application.DoEvents();
            if (condition()) return true;
            Thread.Sleep(20);
        }
        return condition();
    }

    private static readonly BlockingCollection<Action> UiWork = StartUiThread();

    /// <summary>
    /// Runs the body on the one thread that owns every window of the tests, as a program has one
    /// UI thread; awaits in the forms' handlers come back to it as under Application.Run.
    /// </summary>
    public static void OnUiThread(Action body)
    {
        Exception? error = null;
        using var done = new ManualResetEventSlim();
        UiWork.Add(() =>
        {
            try { body(); }
            catch (Exception ex) { error = ex; }
            finally { done.Set(); }
        });
        done.Wait();
        if (error is not null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    private static BlockingCollection<Action> StartUiThread()
    {
        var work = new BlockingCollection<Action>();
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            foreach (var action in work.GetConsumingEnumerable()) action();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return work;
    }

    /// <summary>
    /// Starts the main window as Program.Main does, on settings saved beforehand in a settings
    /// folder of the test's own, runs the body, then exits as the tray menu's Exit does.
    /// </summary>
    public static void WithMainForm(RecorderSettings saved, Action<MainForm> body) => OnUiThread(() =>
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", NewFolder());
        new SettingsStore().Save(saved);
        var form = new MainForm();
        try
        {
            form.Show();
            WaitFor(() => form.IsHandleCreated, 2000);
            body(form);
        }
        finally
        {
            Invoke(form, "trayExitItem_Click", null, EventArgs.Empty);
            form.Dispose();
        }
    });

    /// <summary>
    /// Runs the action on the first open form of type T once a modal dialog has shown it.
    /// </summary>
    public static void WhenShown<T>(Action<T> action) where T : Form
    {
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            var form = Application.OpenForms.OfType<T>().FirstOrDefault(x => x.Visible);
            if (form is null) return;
            timer.Dispose();
            action(form);
        };
        timer.Start();
    }

    public static string NewFolder()
    {
        var path = Path.Combine(Path.GetTempPath(), "welsarix-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// Settings for a short recording of a small region with the built-in encoder and no audio.
    /// </summary>
    public static RecorderSettings RegionSettings(string output) => new()
    {
        OutputDirectory = output,
        CaptureMode = CaptureMode.Region,
        CaptureRectangle = new Rectangle(10, 20, 160, 120),
        VideoEncoder = VideoEncoderKind.BuiltInMjpeg,
        FramesPerSecond = 10,
        MinimumFreeDiskMb = 1,
        RecordSystemAudio = false,
        RecordMicrophone = false
    };
}
