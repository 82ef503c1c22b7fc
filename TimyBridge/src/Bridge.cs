using Alge;
using System;
using System.Reflection;
using System.Windows.Forms;

/// <summary>
/// Long-running bridge process: loads the Alge Timy USB SDK (x64), listens for commands
/// on stdin, and emits results on stdout. Stdout lines:
///   !READY ...                 initialization done
///   !DATA <id> <base64-text>   raw line from a timer
///   !CONNECTED <id>            timer plugged in
///   !DISCONNECTED <id>
///   !ERROR <msg>               fatal, process exits
/// The line is base64 encoded so no arbitrary bytes from the timer can break the
/// stdout/stdin framing. Stdin: QUIT exits the process.
/// </summary>
internal class Bridge : Form
{
  private TimyUsb usb;

  [STAThread]
  private static void Main(string[] args)
  {
    try
    {
      // --inspect only lists the members of the event's Device type and exits without starting the
      // SDK.
      if (Array.IndexOf(args, "--inspect") >= 0)
      {
        PropertyInfo p = typeof(DeviceChangedEventArgs).GetProperty("Device");
        foreach (MemberInfo m in p.PropertyType.GetMembers())
          Console.WriteLine(m.Name + " " + m.MemberType.ToString());
        return;
      }
      Application.Run(new Bridge());
    }
    catch (Exception e)
    {
      Console.WriteLine("!ERROR " + e.Message);
      Environment.ExitCode = 1;
    }
  }

  public Bridge()
  {
    // Opacity zero with no taskbar entry keeps the window invisible while still giving the SDK a
    // live form handle.
    this.ShowInTaskbar = false;
    this.Opacity = 0;
    this.WindowState = FormWindowState.Minimized;
    this.Load += Loaded;
    this.FormClosing += (_, __) =>
    {
      if (usb != null)
        usb.Stop();
    };
  }

  private void Loaded(object sender, EventArgs args)
  {
    try
    {
      usb = new TimyUsb(this);

      usb.LineReceived += (_, e) =>
      {
        // Only CR and LF are trimmed here, so the Base64 payload decodes to the line without its
        // terminator but keeps any other trailing whitespace.
        string text = e.Data.TrimEnd('\r', '\n');
        Console.WriteLine("!DATA " + e.Device.Id + " " + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(text)));
        // Each event is flushed at once so the parent sees it immediately instead of when the
        // stdout buffer fills.
        Console.Out.Flush();
      };
      usb.DeviceConnected += (_, e) =>
      {
        Console.WriteLine("!CONNECTED " + e.Device.Id);
        Console.Out.Flush();
      };
      usb.DeviceDisconnected += (_, e) =>
      {
        Console.WriteLine("!DISCONNECTED " + e.Device.Id);
        Console.Out.Flush();
      };

      usb.Start();

      Console.WriteLine("!READY TIMY USB x64");
      Console.Out.Flush();

      // Stdin is read on a background task so the blocking ReadLine never stalls the message loop
      // the SDK events depend on.
      System.Threading.Tasks.Task.Run(() =>
      {
        string command;
        while ((command = Console.ReadLine()) != null)
        {
          if (command == "QUIT")
          {
            // Close is marshalled onto the UI thread with BeginInvoke because this loop runs on a
            // pool thread and a Form must only be closed from its own thread.
            this.BeginInvoke(new Action(Close));
            return;
          }
        }
        // stdin closed
        this.BeginInvoke(new Action(Close));
      });
    }
    catch (Exception e)
    {
      Console.WriteLine("!ERROR " + e.Message);
      Console.Out.Flush();
      Close();
    }
  }
}
