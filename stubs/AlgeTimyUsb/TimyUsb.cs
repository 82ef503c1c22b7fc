// Stand-in for the ALGE Timy USB SDK, which is a device driver library that cannot be had here.
// It holds only the members TimyBridge uses. Instead of USB devices it follows the text file named
// by the environment variable TIMY_SIMULATION_FILE, one event per line, also for lines appended
// later:
//   CONNECTED <id>      a Timy is plugged in
//   DISCONNECTED <id>   a Timy is unplugged
//   LINE <id> <text>    the Timy sends one line of text
// Each event is raised on the owner form's UI thread, as the real SDK does.
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Alge
{
  public class Device
  {
    public Device(string id) { Id = id; }
    public string Id { get; private set; }
  }

  public class DeviceChangedEventArgs : EventArgs
  {
    public DeviceChangedEventArgs(Device device) { Device = device; }
    public Device Device { get; private set; }
  }

  public class LineReceivedEventArgs : EventArgs
  {
    public LineReceivedEventArgs(Device device, string data) { Device = device; Data = data; }
    public Device Device { get; private set; }
    public string Data { get; private set; }
  }

  public class TimyUsb
  {
    private readonly Form owner;
    private Thread reader;
    private volatile bool running;

    public event EventHandler<LineReceivedEventArgs> LineReceived;
    public event EventHandler<DeviceChangedEventArgs> DeviceConnected;
    public event EventHandler<DeviceChangedEventArgs> DeviceDisconnected;

    public TimyUsb(Form owner) { this.owner = owner; }

    public void Start()
    {
      string path = Environment.GetEnvironmentVariable("TIMY_SIMULATION_FILE");
      if (string.IsNullOrEmpty(path)) return;
      running = true;
      reader = new Thread(() => Follow(path)) { IsBackground = true };
      reader.Start();
    }

    public void Stop() { running = false; }

    private void Follow(string path)
    {
      while (running && !File.Exists(path)) Thread.Sleep(100);
      using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
      using (var text = new StreamReader(stream))
      {
        string pending = "";
        while (running)
        {
          string chunk = text.ReadToEnd();
          if (chunk.Length == 0) { Thread.Sleep(100); continue; }
          pending += chunk;
          int end;
          while ((end = pending.IndexOf('\n')) >= 0)
          {
            string line = pending.Substring(0, end).TrimEnd('\r');
            pending = pending.Substring(end + 1);
            Raise(line);
          }
        }
      }
    }

    private void Raise(string line)
    {
      string[] parts = line.Split(new[] { ' ' }, 3);
      if (parts.Length < 2) return;
      var device = new Device(parts[1]);
      Action raise;
      if (parts[0] == "CONNECTED") raise = () => DeviceConnected?.Invoke(this, new DeviceChangedEventArgs(device));
      else if (parts[0] == "DISCONNECTED") raise = () => DeviceDisconnected?.Invoke(this, new DeviceChangedEventArgs(device));
      else if (parts[0] == "LINE") raise = () => LineReceived?.Invoke(this, new LineReceivedEventArgs(device, parts.Length > 2 ? parts[2] : ""));
      else return;
      owner.BeginInvoke(raise);
    }
  }
}
