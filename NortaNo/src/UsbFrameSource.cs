namespace NortaNo;

/// <summary>
/// Where a Timy USB frame came from: the device id and the flags of its line.
/// </summary>
public record UsbFrameSource(string DeviceId, bool Simulation, bool Live, bool Manual, DateTimeOffset Received, bool Replayed, int Sequence, bool Truncated, string Error);
