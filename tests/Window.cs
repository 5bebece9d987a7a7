using System.Reflection;

// A MainForm opened as the program opens it, on the stand-in devices; Dispose closes it as the user would.
internal sealed class Window : IDisposable
{
    public readonly MainForm Form = new();

    public Window()
    {
        Form.Show();
        TestEnv.Pump(300);
    }

    public AppSettings Settings => TestEnv.Field<AppSettings>(Form, "settings");
    public T Get<T>(string field) => TestEnv.Field<T>(Form, field);
    public string Status => TestEnv.Status(Form);
    public void Click(string text) => TestEnv.Find<Button>(Form, text).PerformClick();

    public void Send(int msg, int wParam, int lParam)
    {
        var m = Message.Create(Form.Handle, msg, (IntPtr)wParam, (IntPtr)lParam);
        typeof(MainForm).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(Form, [m]);
    }

    // A key as it reaches the form while a hotkey is being captured.
    public void KeyDown(Keys keyData)
    {
        var m = Message.Create(Form.Handle, 0x0100, (IntPtr)(int)(keyData & Keys.KeyCode), IntPtr.Zero);
        typeof(Form).GetMethod("ProcessCmdKey", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(Form, [m, keyData]);
    }

    public void KeyUp(Keys key)
        => typeof(MainForm).GetMethod("OnKeyUp", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(Form, [new KeyEventArgs(key)]);

    public void Dispose()
    {
        Form.Close();
        Form.Dispose();
        TestEnv.Pump(100);
    }
}
